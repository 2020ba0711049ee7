/*
 * Reads the driver's version from its assembly: "v" plus the informational version (without any
 * "+build" suffix) or else the file version. Only a version read, no licence check.
 */
using System;
using System.Reflection;

namespace SOLNOTEC.Support
{
	public static class SOLNOTECLicenseFiles
	{
		public static string driverVersion(Assembly assembly)
		{
			try
			{
				string version = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
				if (!string.IsNullOrEmpty(version))
				{
					int plus = version.IndexOf('+');
					if (plus > 0) { version = version.Substring(0, plus); }
				}
				if (string.IsNullOrEmpty(version)) { version = assembly?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version; }
				return string.IsNullOrEmpty(version) ? string.Empty : "v" + version;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}
	}
}
