/*
 * Collects facts about the local machine for driver reports. Registry entries matched to an
 * adapter GUID give the device and driver records, CPUID and OEM registry values give the system
 * record, and troubleshooter checks and WMI give software tags and hotfix IDs. All Client methods
 * are static and independent, so they can be called in any order. GetDeviceFor, GetDriverFor,
 * GetInstalledSoftware and GetOSPatches swallow exceptions and return null or a partial string
 * instead of throwing.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

using Ixledor;
using Ixledor.Help.Troubleshooter;

namespace Ixledor.DriverDbClient
{
	[System.Reflection.Obfuscation(Feature = "xml serializable", Exclude = false)]
	public class device
	{
		public device() { }
		public string id;
		public string name;
		public string caps;
	}

	[System.Reflection.Obfuscation(Feature = "xml serializable", Exclude = false)]
	public class driver
	{
		public driver() { }
		public string name;
		public string vendor;
		public string provider;
		public string version;
		public string date;
	}

	[System.Reflection.Obfuscation(Feature = "xml serializable", Exclude = false)]
	public class system
	{
		public system() { }
		public string mfg;
		public string model;
		public string cpuid;
		public string os;
	}

	public class Client
	{
		/// <summary>
		/// Scans every subkey of the class key for a NetCfgInstanceId equal to guid. There is no
		/// break, so if several subkeys match, the last one wins. Returns null when nothing matches
		/// or when the class key cannot be opened: OpenSubKey then returns null, the foreach throws
		/// and the outer catch swallows it.
		/// </summary>
		public static device GetDeviceFor(string guid)
		{
			device ret = null;
			try
			{
                using RegistryKey baseKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}");
                foreach (string subName in baseKey.GetSubKeyNames())
				{
					// An exception in one subkey, such as an access failure or a non-string value,
					// skips only that subkey.
					try
					{
						using var key = baseKey.OpenSubKey(subName);
						string ngi = (string)key.GetValue("NetCfgInstanceId");
						if (Ixledor.Library.Comparators.CompareGuidStrings(ngi, guid))
						{
							string id = (string)key.GetValue("DeviceInstanceID");
							string caps = "";

							bool a = false;
							bool b = false;
							bool bg = false;
							bool n = false;
							bool t = false;
							bool i = false;
							bool ah = false;

							// Capabilities come from the native WLAN API, and only the interface
							// whose GUID equals guid is inspected. If none matches, caps stays
							// empty; if the WLAN client throws, this subkey is skipped and no
							// device is produced.
							var w = new NativeWifi.WlanClient();
							foreach (var wlanIface in w.Interfaces)
							{
								if (!Ixledor.Library.Comparators.CompareGuidStrings(wlanIface.InterfaceGuid.ToString(), guid))
									continue;
								var ifCap = wlanIface.GetInterfaceCapability();
								// Bounded by both the reported count and the array length, so a
								// count larger than the array cannot index past its end.
								for (int x = 0; x < ifCap.dwNumberOfSupportedPhys && x < ifCap.dot11PhyTypes.Length; x++)
								{
									if (ifCap.dot11PhyTypes[x] == NativeWifi.Wlan.Dot11PhyType.OFDM)
										a = true;
									if (ifCap.dot11PhyTypes[x] == NativeWifi.Wlan.Dot11PhyType.DSSS || ifCap.dot11PhyTypes[x] == NativeWifi.Wlan.Dot11PhyType.HRDSSS)
										b = true;
									if (ifCap.dot11PhyTypes[x] == NativeWifi.Wlan.Dot11PhyType.ERP)
										bg = true;
									if (ifCap.dot11PhyTypes[x] == NativeWifi.Wlan.Dot11PhyType.HT)
										n = true;
									if (ifCap.dot11PhyTypes[x] == NativeWifi.Wlan.Dot11PhyType.FHSS)
										t = true;
									if (ifCap.dot11PhyTypes[x] == NativeWifi.Wlan.Dot11PhyType.IrBaseband)
										i = true;
								}
								if (wlanIface.GetHostedNetworkSupport())
									ah = true;
							}
							// Letters follow a fixed order whatever the PHY order was. For
							// example, HT, OFDM and ERP plus hosted-network support yield "agnh".
							if (a)
								caps = caps + "a";
							if (b)
								caps = caps + "b";
							if (bg)
								caps = caps + "g";
							if (n)
								caps = caps + "n";
							if (t)
								caps = caps + "t";
							if (i)
								caps = caps + "i";
							if (ah)
								caps = caps + "h";

							ret = new device();
							ret.id = id;
							ret.name = (string)key.GetValue("DriverDesc");
							ret.caps = caps;
						}
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception)
			{
			}
			return ret;
		}

		public static driver GetDriverFor(string guid)
		{
			driver ret = null;
			try
			{
                using RegistryKey baseKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002BE10318}");
				foreach (string subName in baseKey.GetSubKeyNames())
				{
					try
					{
						using var key = baseKey.OpenSubKey(subName);
						string ngi = (string)key.GetValue("NetCfgInstanceId");
						if (Ixledor.Library.Comparators.CompareGuidStrings(ngi, guid))
						{
							string name = (string)key.GetValue("DriverDesc");
							string vendor = (string)key.GetValue("ProviderName");
							string provider = (string)key.GetValue("ProviderName");
							string version = (string)key.GetValue("DriverVersion");
							// Invariant culture reads month-first text. A missing or unparseable
							// DriverDate makes Parse throw, so this subkey yields no driver.
							DateTime date = DateTime.Parse((string)key.GetValue("DriverDate"), CultureInfo.InvariantCulture);

							ret = new driver();
							ret.name = name;
							ret.vendor = vendor;
							ret.provider = provider;
							ret.version = version;
							// Written day-first, so day and month swap places relative to the
							// registry text.
							ret.date = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
						}
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception)
			{
			}
			return ret;
		}

		/// <summary>
		/// Unlike the other getters this has no try/catch, so exceptions from CpuID or the OS
		/// helpers reach the caller. A CPUID call that does not return four values leaves its
		/// fields empty.
		/// </summary>
		public static system GetSystem()
		{
			system sys = new system();
			string cpu = "";
			string cpuvendor = "";
			string cpufamily = "";
			string cpumodel = "";
			string cpustepping = "";
			string cpubits = "";
			bool amd = false;

			// The vendor text is built byte by byte, low byte first, from elements 1, 3 and 2 in
			// that order.
			int[] vendorcpuid = Ixledor.Library.Cpu.CpuID(0);
			if (vendorcpuid.Length == 4)
			{
				cpuvendor += (char)(vendorcpuid[1] & 0xff);
				cpuvendor += (char)((vendorcpuid[1] & 0xff00) >> 8);
				cpuvendor += (char)((vendorcpuid[1] & 0xff0000) >> 16);
				cpuvendor += (char)((vendorcpuid[1] & 0xff000000) >> 24);
				cpuvendor += (char)(vendorcpuid[3] & 0xff);
				cpuvendor += (char)((vendorcpuid[3] & 0xff00) >> 8);
				cpuvendor += (char)((vendorcpuid[3] & 0xff0000) >> 16);
				cpuvendor += (char)((vendorcpuid[3] & 0xff000000) >> 24);
				cpuvendor += (char)(vendorcpuid[2] & 0xff);
				cpuvendor += (char)((vendorcpuid[2] & 0xff00) >> 8);
				cpuvendor += (char)((vendorcpuid[2] & 0xff0000) >> 16);
				cpuvendor += (char)((vendorcpuid[2] & 0xff000000) >> 24);

				if (cpuvendor.Contains("AMD"))
					amd = true;
			}

			int[] cpuid = Ixledor.Library.Cpu.CpuID(1);
			if (cpuid.Length == 4)
			{
				int family = ((cpuid[0] & 0xf00) >> 8);
				int extendedFamily = ((cpuid[0] & 0xf00000) >> 20);
				int model = ((cpuid[0] & 0xf0) >> 4);
				int extendedModel = ((cpuid[0] & 0xf0000) >> 16);
				// Non-AMD parts and AMD family 15 add the extended fields; other AMD families use
				// only the base fields. Example: element 0 = 0x000306C3 gives family 6, extended
				// family 0, model 0xC and extended model 3. So cpumodel = 0xC + (3 << 4) = 0x3C
				// ("003C"), cpufamily is "0006" and stepping is "3".
				if (!amd || family == 15)
				{
					cpumodel = String.Format("{0:X4}", model + (extendedModel << 4));
					cpufamily = String.Format("{0:X4}", family + extendedFamily);
				}
				else
				{
					cpumodel = String.Format("{0:X4}", model);
					cpufamily = String.Format("{0:X4}", family);
				}
				cpustepping = String.Format("{0:X1}", cpuid[0] & 0xf);
			}
			cpubits = Ixledor.Library.OS.Is64BitOperatingSystem ? "1" : "0";
			sys.mfg = Ixledor.Library.Registry.ReadString(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\OEMInformation", "Manufacturer");
			sys.model = Ixledor.Library.Registry.ReadString(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\OEMInformation", "Model");
			// Layout is cpu.vendor.family.model.stepping.bits. cpu stays empty, so the string
			// begins with a dot.
			sys.cpuid = cpu + "." + cpuvendor + "." + cpufamily + "." + cpumodel + "." + cpustepping + "." + cpubits;
			sys.os = Ixledor.Library.OS.Version().ToString();
			return sys;
		}

		/// <summary>
		/// Runs the software-conflict check and appends each reported item's tag plus a space, so a
		/// non-empty result ends in a space. If the check throws, the tags gathered so far are
		/// still returned.
		/// </summary>
		public static string GetInstalledSoftware()
		{
			string ret = "";
			try
			{
				AbstractTShootCheck.AddReportItem reportItem = report =>
				{
					ret += report.getTag() + " ";
				};

				SoftwareChecks softwareChecks = new SoftwareChecks(reportItem);
				softwareChecks.CheckSoftwareConflicts(false, "");
			}
			catch (Exception)
			{
			}
			return ret;
		}

		/// <summary>
		/// Joins the HotFixID of every WMI hotfix entry, each preceded by a space. A failing item
		/// is skipped, and a failing query returns whatever was gathered so far.
		/// </summary>
		public static string GetOSPatches()
		{
			string ret = "";
			try
			{
				var sQuery = "SELECT * FROM Win32_QuickFixEngineering";
				using var searcher = new System.Management.ManagementObjectSearcher(sQuery);
				using var oReturnCollection = searcher.Get();

				foreach (System.Management.ManagementObject oReturn in oReturnCollection)
				{
					try
					{
						ret = ret + " " + oReturn["HotFixID"];
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception)
			{
			}
			return ret;
		}
	}
}
