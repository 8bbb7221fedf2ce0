/*
 * Runs from its first argument: "success [GUID]" and "error CODE [GUID]" record a start through
 * DDBReportManager and wait on what it returns before exiting with 0. "query DEVICE-ID [LINK]"
 * calls the driver database at the DDBUrl app setting and prints its answers. Any other first
 * argument, or none, prints usage and returns 2.
 */
using System;
using System.Configuration;
using Ixledor.DriverDbClient;

namespace Example
{
	// Does the hotspot program's part: records a start of the hosted network, or asks the driver database.
	static class Program
	{
		static int Main(string[] args)
		{
			// log4net's basic configuration sends log output to the console.
			log4net.Config.BasicConfigurator.Configure();
			switch (args.Length > 0 ? args[0] : "")
			{
				case "success":
					(args.Length > 1 ? DDBReportManager.AddSuccessfulStart(args[1]) : DDBReportManager.AddSuccessfulStart()).Join();
					return 0;
				case "error":
					(args.Length > 2 ? DDBReportManager.AddErrorStart(args[2], uint.Parse(args[1])) : DDBReportManager.AddErrorStart(uint.Parse(args[1]))).Join();
					return 0;
				case "query":
					var ddb = new DDB { Url = ConfigurationManager.AppSettings["DDBUrl"] };
					var dev = new device { id = args[1] };
					Print("best", ddb.GetBestDriver("example", dev));
					if (args.Length > 2)
						Print("alt", ddb.GetAltDriver("example", dev, int.Parse(args[2])));
					Console.WriteLine("quality: " + ddb.GetCurrentQuality("example"));
					Console.WriteLine("report settings: " + ddb.GetReportNewSettings("example", dev));
					return 0;
			}
			Console.Error.WriteLine("usage: example.exe success [adapter GUID] | error CODE [adapter GUID] | query DEVICE-ID [LINK]");
			return 2;
		}

		static void Print(string what, dddata d)
		{
			// Reads d.driver's fields as well as d's own.
			Console.WriteLine("{0}: rating {1}, link {2}, {3} ({4}), {5} {6} by {7}, {8}", what, d.rating, d.link, d.url, d.note, d.driver.name, d.driver.version, d.driver.provider, d.driver.date);
		}
	}
}
