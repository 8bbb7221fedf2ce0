using System;
using Microsoft.Win32;

namespace Ixledor.Help.Troubleshooter
{
	public class TShootReport
	{
		private string tag;

		public TShootReport(string tag)
		{
			this.tag = tag;
		}

		public string getTag()
		{
			return tag;
		}
	}

	public abstract class AbstractTShootCheck
	{
		public delegate void AddReportItem(TShootReport report);

		protected AddReportItem addReportItem;

		protected AbstractTShootCheck(AddReportItem addReportItem)
		{
			this.addReportItem = addReportItem;
		}
	}

	public class SoftwareChecks : AbstractTShootCheck
	{
		// installed products known to get in the way of the hosted network: part of the DisplayName, tag
		private static readonly string[,] conflicts =
		{
			{ "VirtualBox", "virtualbox" },
			{ "VMware", "vmware" },
			{ "Hamachi", "hamachi" },
			{ "Cisco AnyConnect", "anyconnect" },
			{ "Cisco Systems VPN Client", "ciscovpn" },
			{ "Intel(R) PROSet/Wireless", "intelproset" },
			{ "Dell Wireless WLAN Card Utility", "dellwlan" },
		};

		public SoftwareChecks(AddReportItem addReportItem) : base(addReportItem)
		{
		}

		// offerFixes: also offer to resolve each conflict (false: only report); adapterName: the adapter the user asks about ("": none)
		public void CheckSoftwareConflicts(bool offerFixes, string adapterName)
		{
			string installed = "";
			using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
			{
				if (uninstall == null)
					return;
				foreach (string subName in uninstall.GetSubKeyNames())
				{
					using (RegistryKey product = uninstall.OpenSubKey(subName))
						installed += "\n" + product.GetValue("DisplayName");
				}
			}
			for (int i = 0; i < conflicts.GetLength(0); i++)
			{
				if (installed.IndexOf(conflicts[i, 0], StringComparison.OrdinalIgnoreCase) >= 0)
					addReportItem(new TShootReport(conflicts[i, 1]));
			}
		}
	}
}
