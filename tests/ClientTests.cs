using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Ixledor.DriverDbClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Run by tests/run.sh: the registry is a copy of stubs/registry, the adapters and WMI come from stubs/wifi.txt and stubs/wmi.txt.
public class ClientTests
{
	/// <summary>
	/// Written lower-case and without braces; the tests pass it in other forms to check that
	/// lookups match any form.
	/// </summary>
	const string AdapterGuid = "6b2b5e0a-3c1d-4f7e-9a41-2d8c5f0e7a13";
	const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

	[Fact]
	public void AdapterDriverAndPatchesAreReadForTheGuid()
	{
		device dev = Client.GetDeviceFor(AdapterGuid);
		Assert.Equal(@"PCI\VEN_8086&DEV_4238", dev.id);
		Assert.Equal("Intel(R) Centrino(R) Ultimate-N 6300", dev.name);
		Assert.Equal("abgnh", dev.caps);
		var culture = CultureInfo.CurrentCulture;
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");	// day first, "." between; DriverDate is month first
		// The braced upper-case GUID checks that the match ignores form. The date must still come
		// out month first, "02/01/2011", under a day-first culture.
		driver drv = Client.GetDriverFor("{" + AdapterGuid.ToUpper() + "}");
		CultureInfo.CurrentCulture = culture;
		Assert.Equal(new[] { "Intel(R) Centrino(R) Ultimate-N 6300", "Intel", "Intel", "13.2.0.0", "02/01/2011" }, new[] { drv.name, drv.vendor, drv.provider, drv.version, drv.date });
		// A GUID that matches no adapter gives null rather than throwing.
		Assert.Null(Client.GetDeviceFor(Guid.NewGuid().ToString()));
		// Each patch ID is preceded by a space, hence the leading space.
		Assert.Equal(" KB2534111 KB2639308", Client.GetOSPatches());
	}

	[Fact]
	public void GuidStringsCompareWhateverBracesAndCase()
	{
		Assert.True(Ixledor.Library.Comparators.CompareGuidStrings("{6B2B5E0A-3C1D-4F7E-9A41-2D8C5F0E7A13}", AdapterGuid));
		Assert.False(Ixledor.Library.Comparators.CompareGuidStrings(AdapterGuid, Guid.Empty.ToString()));
		// Null parses to nothing, so the result is false.
		Assert.False(Ixledor.Library.Comparators.CompareGuidStrings(null, AdapterGuid));
		// Equal text that isn't a GUID still gives false.
		Assert.False(Ixledor.Library.Comparators.CompareGuidStrings("Intel", "Intel"));
	}

	[Fact]
	public void SystemHasTheCpuOfProcCpuinfoAndTheOemValues()
	{
		// Takes only the first processor's block, up to the first blank line, and keys each "name
		// : value" line by its name.
		var info = File.ReadAllLines("/proc/cpuinfo").TakeWhile(l => l.Trim() != "").Where(l => l.Contains(':'))
			.ToLookup(l => l.Split(':')[0].Trim(), l => l.Split(':')[1].Trim());
		// For example, GenuineIntel with family 6, model 158 and stepping 10 gives
		// ".GenuineIntel.0006.009E.A.1". Without vendor_id every field is empty: ".....1".
		string expected = info.Contains("vendor_id")
			? String.Format(".{0}.{1:X4}.{2:X4}.{3:X1}.1", info["vendor_id"].First(), int.Parse(info["cpu family"].First()), int.Parse(info["model"].First()), int.Parse(info["stepping"].First()))
			: ".....1";
		system sys = Client.GetSystem();
		Assert.Equal(expected, sys.cpuid);
		Assert.Equal("Acme", sys.mfg);
		Assert.Equal("Travelbook 5", sys.model);
	}

	[Fact]
	public void InstalledSoftwareTagsTheListedProductsOnly()
	{
		// Tags follow the order of the conflict table, each followed by a space.
		Assert.Equal("virtualbox anyconnect ", Client.GetInstalledSoftware());
		string[] listed = { "OracleVMVirtualBox7.0.12", "CiscoAnyConnectSecureMobilityClient" };
		// The display names are read before the keys are deleted so that the finally block can
		// restore them for later tests.
		var names = listed.Select(k => Registry.LocalMachine.OpenSubKey(Uninstall + k).GetValue("DisplayName")).ToArray();
		foreach (string k in listed)
			Registry.LocalMachine.DeleteSubKeyTree(Uninstall + k);
		try
		{
			// With both products gone, no other listed product remains installed.
			Assert.Equal("", Client.GetInstalledSoftware());
		}
		finally
		{
			for (int i = 0; i < listed.Length; i++)
				Registry.LocalMachine.CreateSubKey(Uninstall + listed[i]).SetValue("DisplayName", names[i]);
		}
	}

	[Fact]
	public void DriverDatabaseAnswersOverXmlRpc()
	{
		var ddb = new DDB { Url = "http://127.0.0.1:8765/" };
		var dev = new device { id = @"PCI\VEN_8086&DEV_4238" };
		dddata best = ddb.GetBestDriver("test", dev);
		// The reply's struct members fill dddata's fields, including the nested driver.
		Assert.Equal(new object[] { 5, 12, "http://drivers.example/intel-15.1.zip", "15.1.0.0" }, new object[] { best.rating, best.link, best.url, best.driver.version });
		// Asking for an alternative to link 12 returns link 11 at a lower rating.
		dddata alt = ddb.GetAltDriver("test", dev, best.link);
		Assert.Equal(new object[] { 3, 11, "13.2.0.0" }, new object[] { alt.rating, alt.link, alt.driver.version });
		Assert.Equal(7, ddb.GetCurrentQuality("test"));
		Assert.Equal("daysBetweenReports=7", ddb.GetReportNewSettings("test", dev));
		// An unknown device makes the server send a fault, and its text reaches the exception
		// message.
		Assert.Contains("unknown device: USB\\NONE", Assert.ThrowsAny<Exception>(() => ddb.GetBestDriver("test", new device { id = "USB\\NONE" })).Message);
	}
}
