// Stand-in for System.Management (WMI), which Mono lacks: answers "SELECT * FROM <class>" with the instances listed
// for that class in the file that WMI_FILE names, a line each: the class, then its properties as name=value, split by ";",
// e.g. "Win32_QuickFixEngineering;HotFixID=KB5001;Description=Security Update". No file, no instances.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementObject
	{
		private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

		internal ManagementObject(IEnumerable<string> pairs)
		{
			foreach (string pair in pairs)
				properties[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
		}

		public object this[string propertyName]
		{
			get { return properties[propertyName]; }
		}
	}

	public class ManagementObjectCollection : List<ManagementObject>, IDisposable
	{
		public void Dispose() { }
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private readonly string className;

		public ManagementObjectSearcher(string queryString)
		{
			Match m = Regex.Match(queryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
			if (!m.Success)
				throw new NotSupportedException("only SELECT * FROM <class>: " + queryString);
			className = m.Groups[1].Value;
		}

		public ManagementObjectCollection Get()
		{
			var result = new ManagementObjectCollection();
			string file = Environment.GetEnvironmentVariable("WMI_FILE");
			if (file != null && File.Exists(file))
				foreach (string[] fields in File.ReadAllLines(file).Select(l => l.Split(';')))
					if (fields[0].Equals(className, StringComparison.OrdinalIgnoreCase))
						result.Add(new ManagementObject(fields.Skip(1)));
			return result;
		}

		public void Dispose() { }
	}
}
