/*
 * Tests DDBReportManager against an SQS queue named DDBReports. Each test starts from an emptied
 * queue and a save file written by Saved, records a start, then checks the queue and the save
 * file. Messages reverses the encoding of sent reports: base64, then each byte XORed with 0x98,
 * then raw deflate, giving the report XML.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Amazon.SQS;
using Amazon.SQS.Model;
using Microsoft.Win32;
using Ixledor.DriverDbClient;
using Xunit;

// Run by tests/run.sh, with moto's SQS from stubs/start.sh and the endpoints of stubs/endpoints.xml (App.config).
public class ReportTests
{
	/// <summary>
	/// Saved writes this file and Save reads it back after a start.
	/// </summary>
	static readonly string SaveFile = Path.Combine(Ixledor.Library.Directories.Cache, "ddb.report.xml");
	static readonly XmlSerializer Serializer = new XmlSerializer(typeof(DDBReportManager.savedReport));
	/// <summary>
	/// moto accepts any credentials; the endpoint comes from the configuration.
	/// </summary>
	readonly IAmazonSQS sqs = Amazon.AWSClientFactory.CreateAmazonSQSClient("test", "test");
	readonly string queueUrl;

	public ReportTests()
	{
		// xUnit builds a fresh instance for each test. CreateQueue returns the existing queue or
		// recreates it after the delete test, and the purge keeps earlier messages from being
		// counted.
		queueUrl = sqs.CreateQueue(new CreateQueueRequest { QueueName = "DDBReports" }).QueueUrl;
		sqs.PurgeQueue(new PurgeQueueRequest { QueueUrl = queueUrl });
	}

	// a save file with one earlier report, read by the next start as the program's first one
	static void Saved(int daysAgo)
	{
		// The report is due after 8 days but not after 6.
		var save = new DDBReportManager.savedReport { lastReport = DateTime.Now.AddDays(-daysAgo) };
		save.reports.Add(new reportData());
		Directory.CreateDirectory(Ixledor.Library.Directories.Cache);
		using (var writer = new StreamWriter(SaveFile))
			Serializer.Serialize(writer, save);
		// Clears the manager's private static _self so that the next start builds a new one from
		// this file instead of reusing one from an earlier test.
		typeof(DDBReportManager).GetField("_self", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
	}

	static DDBReportManager.savedReport Save()
	{
		using (var reader = new StreamReader(SaveFile))
			return (DDBReportManager.savedReport)Serializer.Deserialize(reader);
	}

	string[] Messages()
	{
		// A single receive of at most 10 messages.
		return sqs.ReceiveMessage(new ReceiveMessageRequest { QueueUrl = queueUrl, MaxNumberOfMessages = 10 }).Messages.Select(m =>
		{
			byte[] data = Convert.FromBase64String(m.Body).Select(b => (byte)(b ^ 0x98)).ToArray();
			using (var reader = new StreamReader(new DeflateStream(new MemoryStream(data), CompressionMode.Decompress), Encoding.UTF8))
				return reader.ReadToEnd();
		}).ToArray();
	}

	[Fact]
	public void StartBeforeTheReportIsDueAddsAFilledReport()
	{
		Saved(6);
		DDBReportManager.AddSuccessfulStart().Join();
		Assert.Empty(Messages());
		var reports = Save().reports;
		// The saved report plus the new one, since nothing was due.
		Assert.Equal(2, reports.Count);
		reportData report = reports.Last();
		Assert.Equal(new[] { @"PCI\VEN_8086&DEV_4238", "13.2.0.0", "Acme", "virtualbox anyconnect ", " KB2534111 KB2639308" },
			new[] { report.dev.id, report.drv.version, report.sys.mfg, report.InstalledSoftware, report.OSPatches });
	}

	[Fact]
	public void DueReportsGoAsOneMessageAndTheListIsCleared()
	{
		Saved(8);
		DDBReportManager.AddErrorStart(1169).Join();
		XElement sent = XElement.Parse(Messages().Single());
		Assert.Equal("reportList", sent.Name);
		// The saved empty report carries resultCode 0; the new one carries the error code.
		Assert.Equal(new[] { "0", "1169" }, sent.Elements("reportData").Select(r => r.Element("resultCode").Value));
		Assert.Equal(@"PCI\VEN_8086&DEV_4238", sent.Elements("reportData").Last().Element("dev").Element("id").Value);
		var save = Save();
		Assert.Empty(save.reports);
		// After sending, lastReport is set to the time of the send.
		Assert.InRange(save.lastReport, DateTime.Now.AddMinutes(-1), DateTime.Now);
	}

	[Fact]
	public void NothingIsSentWhenUsageDataIsOff()
	{
		// UsageData "0" turns sending off; the key is removed in finally so other tests still
		// send.
		Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Ixledor").SetValue("UsageData", "0");
		try
		{
			Saved(8);
			DDBReportManager.AddSuccessfulStart().Join();
			Assert.Empty(Messages());
		}
		finally
		{
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Ixledor");
		}
	}

	[Fact]
	public void ReportsStayWhenNoQueueIsNamedDDB()
	{
		// With the queue gone, the send fails.
		sqs.DeleteQueue(new DeleteQueueRequest { QueueUrl = queueUrl });
		Saved(8);
		DateTime lastReport = Save().lastReport;
		DDBReportManager.AddSuccessfulStart().Join();
		var save = Save();
		Assert.Equal(2, save.reports.Count);
		// The failed send keeps both reports and leaves lastReport unchanged, so the reports are
		// still due at the next start.
		Assert.Equal(lastReport, save.lastReport);
	}
}
