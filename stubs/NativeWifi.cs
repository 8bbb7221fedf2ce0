// Stand-in for the managed wrapper of Windows' Native Wifi API (NativeWifi.WlanClient): this machine has no Wi-Fi adapter.
// Its interfaces come from the file that NATIVEWIFI_FILE names, a line each: GUID, PHY types joined by commas,
// whether it supports the hosted network; e.g. "{2F1A...} OFDM,HRDSSS,ERP,HT true". No file, no interfaces.
using System;
using System.IO;
using System.Linq;

namespace NativeWifi
{
	public static class Wlan
	{
		public enum Dot11PhyType { Unknown = 0, FHSS = 1, DSSS = 2, IrBaseband = 3, OFDM = 4, HRDSSS = 5, ERP = 6, HT = 7 }

		public struct WlanInterfaceCapability
		{
			public int dwNumberOfSupportedPhys;
			public Dot11PhyType[] dot11PhyTypes;
		}
	}

	public class WlanClient
	{
		public class WlanInterface
		{
			private readonly string[] fields;

			internal WlanInterface(string line)
			{
				fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			}

			public Guid InterfaceGuid
			{
				get { return new Guid(fields[0]); }
			}

			public Wlan.WlanInterfaceCapability GetInterfaceCapability()
			{
				var phys = fields[1].Split(',').Select(p => (Wlan.Dot11PhyType)Enum.Parse(typeof(Wlan.Dot11PhyType), p)).ToArray();
				return new Wlan.WlanInterfaceCapability { dwNumberOfSupportedPhys = phys.Length, dot11PhyTypes = phys };
			}

			public bool GetHostedNetworkSupport()
			{
				return bool.Parse(fields[2]);
			}
		}

		public WlanInterface[] Interfaces
		{
			get
			{
				string file = Environment.GetEnvironmentVariable("NATIVEWIFI_FILE");
				if (file == null || !File.Exists(file))
					return new WlanInterface[0];
				return File.ReadAllLines(file).Where(l => l.Trim() != "").Select(l => new WlanInterface(l)).ToArray();
			}
		}
	}
}
