/*
 * Small platform helpers: the assembly version string, registry string reads, GUID comparison, a
 * CPUID query through a native library, OS facts and the per-user cache folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Ixledor
{
	public static class BuildProps
	{
		public static class Props
		{
			public static readonly string FullVersionStr = typeof(BuildProps).Assembly.GetName().Version.ToString();
		}
	}
}

namespace Ixledor.Library
{
	public static class Registry
	{
		/// <summary>
		/// Gives null when the subkey or the value is missing. Other value kinds go through
		/// ToString, so a DWORD of 7 reads as "7".
		/// </summary>
		public static string ReadString(RegistryKey root, string subKey, string name)
		{
			using (RegistryKey key = root.OpenSubKey(subKey))
			{
				object value = key == null ? null : key.GetValue(name);
				return value == null ? null : value.ToString();
			}
		}
	}

	public static class Comparators
	{
		public static bool CompareGuidStrings(string a, string b)
		{
			Guid ga, gb;
			// Braces and letter case don't matter because both sides are parsed. Null or any
			// non-GUID text gives false, even when the two strings are equal.
			return Guid.TryParse(a, out ga) && Guid.TryParse(b, out gb) && ga == gb;
		}
	}

	public static class Cpu
	{
		// cpuid.c, built beside this assembly: fills EAX, EBX, ECX, EDX and returns 4, or 0 where there is no CPUID
		[DllImport("cpuid")]
		private static extern int cpuid(int leaf, int[] regs);

		public static int[] CpuID(int leaf)
		{
			int[] regs = new int[4];
			// Gives an empty array when the native call reports no CPUID, so callers must check
			// the length before indexing.
			return cpuid(leaf, regs) == 4 ? regs : new int[0];
		}
	}

	public static class OS
	{
		public static bool Is64BitOperatingSystem
		{
			get { return Environment.Is64BitOperatingSystem; }
		}

		public static OperatingSystem Version()
		{
			return Environment.OSVersion;
		}
	}

	public static class Directories
	{
		/// <summary>
		/// Computed once; the folder is not created here, so writers must create it first.
		/// </summary>
		public static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixledor", "Cache");
	}
}
