// Stand-in for Windows Installer (msi.dll, through the DTF assembly Microsoft.Deployment.WindowsInstaller),
// which no machine here has. It holds only the members that CydaTro calls. A package (.msi or .msp) is a
// plain text file, described in the README: named tables of tab-separated rows under a header of column
// names, and for a patch its PatchCode and TargetProductCodes. An applied patch is kept, as Windows
// Installer caches it, in <LocalApplicationData>/WindowsInstaller/<product code>/<patch code>.msp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller.Package;

namespace Microsoft.Deployment.WindowsInstaller
{
	public enum InstallUIOptions { Silent }

	public enum InstallLogModes { Verbose }

	public enum UserContexts { All }

	public enum PatchStates { All }

	public class InstallerException : Exception
	{
		public InstallerException(int errorCode, string message) : base(message)
		{
			ErrorCode = errorCode;
		}

		public int ErrorCode { get; private set; }
	}

	public class InstallCanceledException : InstallerException
	{
		public InstallCanceledException() : base(1602, "The installation was cancelled.") { }
	}

	public static class Installer
	{
		private static string _logFile;

		internal static string CacheFolder
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsInstaller"); }
		}

		/// <summary>The stand-in shows no user interface at any level.</summary>
		public static void SetInternalUI(InstallUIOptions uiOptions) { }

		public static void EnableLog(InstallLogModes logModes, string logFile)
		{
			_logFile = logFile;
		}

		/// <summary>The stand-in replaces no file in use, so no reboot is ever needed.</summary>
		public static bool RebootRequired
		{
			get { return false; }
		}

		public static Session OpenPackage(string packagePath, bool ignoreMachineState)
		{
			return new Session(new Database(packagePath, 1619));
		}

		public static void ApplyPatch(string patchPackage, string commandLine)
		{
			using (PatchPackage patch = new PatchPackage(patchPackage))
			{
				string[] products = patch.GetTargetProductCodes();
				foreach (string product in products)
				{
					string folder = Path.Combine(CacheFolder, product.ToUpperInvariant());
					Directory.CreateDirectory(folder);
					File.Copy(patchPackage, Path.Combine(folder, patch.PatchCode.ToUpperInvariant() + ".msp"), true);
				}
				if (_logFile != null && Directory.Exists(Path.GetDirectoryName(_logFile)))
				{
					File.AppendAllText(_logFile, string.Format("{0:u} Applied patch {1} ({2}) to {3} with {4}{5}", DateTime.Now, patch.PatchCode, patchPackage, string.Join(";", products), commandLine, Environment.NewLine));
				}
			}
		}
	}

	public class PatchInstallation
	{
		private PatchInstallation(string localPackage)
		{
			LocalPackage = localPackage;
		}

		public string LocalPackage { get; private set; }

		public static IEnumerable<PatchInstallation> GetPatches(string patchCode, string targetProductCode, string userSid, UserContexts context, PatchStates filter)
		{
			if (!Directory.Exists(Installer.CacheFolder))
				return Enumerable.Empty<PatchInstallation>();
			return Directory.GetDirectories(Installer.CacheFolder)
				.Where(product => targetProductCode == null || string.Equals(Path.GetFileName(product), targetProductCode, StringComparison.OrdinalIgnoreCase))
				.SelectMany(product => Directory.GetFiles(product, "*.msp"))
				.Where(file => patchCode == null || string.Equals(Path.GetFileNameWithoutExtension(file), patchCode, StringComparison.OrdinalIgnoreCase))
				.Select(file => new PatchInstallation(file))
				.ToList();
		}
	}
}
