/*
 * Main copies each file named in the semicolon-separated UpdateFileName setting into a per-version
 * Patches folder under common application data, then acts on entries marked with a leading '$': an
 * .msp is applied as a patch and an .exe is launched elevated. Before a patch is applied, its
 * Sequence must be greater than the highest Sequence among patches registered for its target
 * product or, when none are registered, greater than the base version read from the installed
 * install.msi. ApplyUpdate refuses to run while IsRebootRequired finds a pending reboot, and it
 * deletes the patch file only after a successful apply. _installedUpdates is filled only on the
 * first GetInstalledUpdates call, and later calls reuse it whatever product code they pass. A "-v"
 * argument instead rewrites the UpdateFileName setting in the config file and exits.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using View = Microsoft.Deployment.WindowsInstaller.View;

namespace CydaTro
{
	internal class Program
	{
		// Register related constants
		public const string LocalRootkey = "HKEY_LOCAL_MACHINE";
		public const string RebootKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
		public const string RebootKey1 = @"SOFTWARE\Microsoft\Updates\UpdateExeVolatile";
		public const string RebootKey2 = @"SYSTEM\CurrentControlSet\Control\Session Manager";
		public const string RebootPendingMultiString = "PendingFileRenameOperations";
		public const string Flags = "Flags";
		public const string Configmsi = "Config.Msi";

		// Constants from the installer source
		private const string FieldBaseVersion = "TS_PROP_THIS_VERSION";

		//Collection of installed updates
		private static SortedDictionary<System.Version, MSPFileInfo> _installedUpdates;

		/// <summary>
		/// Finds a top-level window by its title; used to locate this process's console window.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);


		/// <summary>
		/// Any exception not handled further down ends in a message box with its message and stack
		/// trace.
		/// </summary>
		private static void Main(string[] args)
		{
			try
			{
				// Set up culture for resources
				CydaTro.Properties.Resources.Culture = Thread.CurrentThread.CurrentUICulture;

				// With a -v argument the config is rewritten and nothing is copied or applied in
				// this run.
				if (IsUpdatingConfig(args))
					return;


				Console.Title = CydaTro.Properties.Resources.ResourceManager.GetString("CaptionMsg", CydaTro.Properties.Resources.Culture) ?? "QuadaRo Update";
				// Hides the console by looking it up under the title set on the line above, so the
				// title must be set first.
				SetConsoleWindowVisibility(false, Console.Title);
				string datafolder = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

				datafolder = Path.Combine(datafolder, @"QuadaRo Technologies\QuadaRo\Versions\" + CydaTro.Properties.Settings.Default.VersionString + @"\Patches");

				if (!System.IO.Directory.Exists(datafolder))
				{
					MessageBox.Show(CydaTro.Properties.Resources.ResourceManager.GetString("FolderError", CydaTro.Properties.Resources.Culture), CydaTro.Properties.Resources.ResourceManager.GetString("CaptionMsg", CydaTro.Properties.Resources.Culture));
					return;
				}

				//Copy the bootstrap exes to the Installer Executable folder
				string configfile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
				if (!File.Exists(configfile))
				{
					MessageBox.Show(string.Format(CydaTro.Properties.Resources.ResourceManager.GetString("ConfigError", CydaTro.Properties.Resources.Culture), configfile), CydaTro.Properties.Resources.ResourceManager.GetString("CaptionMsg", CydaTro.Properties.Resources.Culture));
					return;
				}

				Version baseVersion = null;

				// Entries without the '$' prefix are only copied; for example "$fix.msp;notes.txt"
				// copies both but applies only fix.msp.
				foreach (string file in CydaTro.Properties.Settings.Default.UpdateFileName.Split(';'))
				{
					bool plugin = false;
					string patchname = file;
					if (file.StartsWith("$"))
					{
						plugin = true;
						patchname = file.Remove(0, 1);
					}

					string dest = Path.Combine(datafolder, patchname);
					// patchname has no directory, so it is resolved against the current working
					// directory.
					if (!File.Exists(patchname))
					{
						MessageBox.Show(string.Format(CydaTro.Properties.Resources.ResourceManager.GetString("UpdateFileError", CydaTro.Properties.Resources.Culture), patchname), CydaTro.Properties.Resources.ResourceManager.GetString("CaptionMsg", CydaTro.Properties.Resources.Culture));
						return;
					}
					// Overwrites any earlier copy of the same name in the Patches folder.
					File.Copy(patchname, dest, true);
					if (!File.Exists(dest))
					{
						MessageBox.Show(CydaTro.Properties.Resources.ResourceManager.GetString("CopyError", CydaTro.Properties.Resources.Culture), CydaTro.Properties.Resources.ResourceManager.GetString("CaptionMsg", CydaTro.Properties.Resources.Culture));
						return;
					}

					if (plugin)
					{
						if (dest.EndsWith(".msp"))
						{
							MSPFileInfo mspFileInfo = new MSPFileInfo(dest);

							// The base version is read once, and only when the first .msp plugin
							// entry is reached.
							if (baseVersion == null)
							{
								string baseMSI = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuadaRo Technologies\QuadaRo\Versions\" + CydaTro.Properties.Settings.Default.VersionString + @"\Install"), "install.msi");
								// If the property cannot be read, GetPropertyFromBaseMSI returns
								// null, the Version constructor throws, and the outer handler
								// reports it.
								baseVersion = new System.Version(GetPropertyFromBaseMSI(baseMSI, FieldBaseVersion));
							}

							GetInstalledUpdates(mspFileInfo.TargetProductCode.ToString("B"));
							if (_installedUpdates.Any())
							{
								Version mostrecent = _installedUpdates.Keys.Last();
								if (mspFileInfo.Sequence <= mostrecent)
								{
									File.Delete(dest);
									continue;
								}
							}
							else
							{
								if (mspFileInfo.Sequence <= baseVersion)
								{
									File.Delete(dest);
									continue;
								}

							}
							// A failed apply stops the loop, so later entries are neither copied
							// nor applied.
							if (!ApplyUpdate(dest))
							{
								MessageBox.Show("Update failed to apply. Please share the Error message and code with the support team.", CydaTro.Properties.Resources.ResourceManager.GetString("CaptionMsg", CydaTro.Properties.Resources.Culture));
								return;
							}
						}
						// The executable is started with the "runas" verb, receives this process's
						// whole command line as its arguments, and is not waited for.
						if (dest.EndsWith(".exe"))
						{
							Process proc = new Process();
							proc.StartInfo.FileName = dest ?? "";
							proc.StartInfo.Arguments = Environment.CommandLine ?? "";
							proc.StartInfo.UseShellExecute = true;
							proc.StartInfo.Verb = "runas";
							proc.Start();
						}
					}
				}


			}
			catch (Exception ex)
			{
				MessageBox.Show("Error: " + ex.Message + Environment.NewLine + "Stack: " + ex.StackTrace, CydaTro.Properties.Resources.ResourceManager.GetString("CaptionMsg", CydaTro.Properties.Resources.Culture));
			}

		}

		/// <summary>
		/// Takes the argument after any one starting with "-v" (case-insensitive), trims spaces and
		/// quotes, and stores it as the UpdateFileName value; if there are several, the last one
		/// wins. Returns true whenever a non-empty value was found, even if writing the config
		/// threw.
		/// </summary>
		private static bool IsUpdatingConfig(string[] commandline)
		{
			string version = "";
			try
			{
				char[] trimchar = new char[] { ' ', '\"' };
				for (int i = 0; i < commandline.Length; i += 1)
				{
					if (commandline[i].ToLower().StartsWith("-v"))
					{
						// A trailing "-v" with nothing after it is ignored.
						if (i < commandline.Length - 1)
						{
							i++;
							version = commandline[i].Trim(trimchar);
						}
					}
				}


				if (!string.IsNullOrEmpty(version))
				{
					XmlDocument cfg = new XmlDocument();

					cfg.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
					// Replaces the text of the setting's first child node, which holds the
					// setting's value.
					cfg.SelectSingleNode("configuration/applicationSettings/CydaTro.Properties.Settings/setting[@name='UpdateFileName']").ChildNodes[0].InnerText = version;
					cfg.Save(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
				}

			}
			catch (Exception)
			{

			}
			return (!string.IsNullOrEmpty(version));
		}

		/// <summary>
		/// ShowWindow command 0 hides the window and 1 shows it normally; nothing happens if no
		/// window has that title.
		/// </summary>
		public static void SetConsoleWindowVisibility(bool visible, string title)
		{
			IntPtr hWnd = FindWindow(null, title);
			if (hWnd != IntPtr.Zero)
			{
				if (!visible)
					ShowWindow(hWnd, 0);
				else
					ShowWindow(hWnd, 1);
			}
		}

		/// <summary>
		/// Returns false when a reboot is pending or the installer fails or is cancelled; other
		/// exceptions reach Main's handler.
		/// </summary>
		private static bool ApplyUpdate(string mspfile)
		{
			if (IsRebootRequired())
			{
				MessageBox.Show(CydaTro.Properties.Resources.ResourceManager.GetString("RebootBeforeStart", CydaTro.Properties.Resources.Culture), CydaTro.Properties.Resources.ResourceManager.GetString("CaptionMsg", CydaTro.Properties.Resources.Culture));
				return false;
			}

			Processing processing = new Processing();
			processing.Show();
			// Silent UI and verbose logging to a file on the desktop are process-wide installer
			// settings and apply to every later installer call.
			Installer.SetInternalUI(InstallUIOptions.Silent);
			Installer.EnableLog(InstallLogModes.Verbose, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), @"TS_INSTALLER_LOG.log"));
			try
			{
				// Pumps messages so the Processing form paints before the blocking patch call.
				Application.DoEvents();
				// REINSTALLMODE=o reinstalls a file if it is missing or an older version, and
				// REBOOT=ReallySuppress stops the installer from rebooting, so the user is told
				// with a message instead.
				Installer.ApplyPatch(mspfile, "REINSTALLMODE=o REBOOT=ReallySuppress");
				Application.DoEvents();
				if (Installer.RebootRequired)
				{
					MessageBox.Show(CydaTro.Properties.Resources.ResourceManager.GetString("RebootAfterApply", CydaTro.Properties.Resources.Culture), CydaTro.Properties.Resources.ResourceManager.GetString("CaptionMsg", CydaTro.Properties.Resources.Culture));
				}
				// Deleting only after a successful apply leaves a failed patch in the Patches
				// folder.
				File.Delete(mspfile);
			}
			catch (InstallCanceledException e)
			{
				MessageBox.Show("Installer Cancelled: " + e.Message + Environment.NewLine + "Error: " + (e.InnerException != null ? e.InnerException.StackTrace : e.StackTrace), CydaTro.Properties.Resources.ResourceManager.GetString("CaptionMsg", CydaTro.Properties.Resources.Culture));
				return false;
			}
			catch (InstallerException e)
			{
				MessageBox.Show(string.Format("Installer Error: {0}{1}Error code: {2}", e.Message, Environment.NewLine, e.ErrorCode), CydaTro.Properties.Resources.ResourceManager.GetString("CaptionMsg", CydaTro.Properties.Resources.Culture));
				return false;
			}
			finally
			{
				processing.Close();
			}
			return true;
		}

		/// <summary>
		/// Checks three HKLM locations in order and stops at the first that indicates a reboot; an
		/// exception returns whatever was found before it.
		/// </summary>
		private static bool IsRebootRequired()
		{
			bool rebootRequired = false;

			try
			{
				// One helper is reused, with Close between checks releasing the previously opened
				// key.
				RegistryHelper registryhelper = new RegistryHelper();

				// Check, using Key RebootKey. If found rebootRequired is true
				if (registryhelper.OpenKey(LocalRootkey, RebootKey))
				{
					rebootRequired = true;
				}
				registryhelper.Close();

				if (!rebootRequired)
				{
					// Check, using Key RebootKey1 and value flags. Reboot Required if the flag value is between 1 & 3
					if (registryhelper.OpenKey(LocalRootkey, RebootKey1))
					{
						object subkeyvalue = registryhelper.GetValue(Flags);
						if (subkeyvalue != null)
						{
							UInt32 val = Convert.ToUInt32(subkeyvalue);
							// Flags values 1 to 3 count as pending, so 2 gives true and 0 or 4
							// give false.
							rebootRequired = (val >= 1 && val <= 3);
						}
					}
					registryhelper.Close();
				}

				if (!rebootRequired)
				{
					// Check, using Key RebootKey2. 
					if (registryhelper.OpenKey(LocalRootkey, RebootKey2))
					{
						// Only pending rename entries that mention Config.Msi count; other pending
						// file renames are ignored.
						string[] subkeyvalue = registryhelper.GetValue(RebootPendingMultiString) as string[];
						if (subkeyvalue != null && subkeyvalue.Any())
						{
							foreach (var value in subkeyvalue)
							{
								if (value.Contains(Configmsi))
								{
									rebootRequired = true;
									break;
								}
							}
						}
					}
					registryhelper.Close();
				}
			}
			catch
			{
			}

			return (rebootRequired);

		}

		private static void GetInstalledUpdates(string productCode)
		{
			if (_installedUpdates == null)
			{
				// Get all updates that apply to the ProductCode
				_installedUpdates = new SortedDictionary<System.Version, MSPFileInfo>();

				//get list of all patches registered for the product code in any state
				var patchlist = PatchInstallation.GetPatches(null, productCode, null, UserContexts.All, PatchStates.All);

				//for each patch, get the patch location and create a MSPFileInfo object from that path
				foreach (var patch in patchlist)
				{
					string patchLocation = patch.LocalPackage;
					if (!string.IsNullOrEmpty(patchLocation))
					{
						try
						{
							MSPFileInfo info = new MSPFileInfo(patchLocation);
							// A second patch with the same Sequence makes Add throw, and that
							// patch is skipped, as is any package MSPFileInfo cannot read.
							_installedUpdates.Add(info.Sequence, info);
						}
						catch (Exception)
						{
							//in case we get a bad msp file we should continue on
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns null on any failure, including a wrong extension or a missing property, since
		/// Fetch then yields null and GetString throws inside the try.
		/// </summary>
		private static string GetPropertyFromBaseMSI(string baseinstallername, string property)
		{
			string value = null;
			try
			{
				string ext = Path.GetExtension(baseinstallername);
				if (ext != null && !ext.EndsWith("msi", StringComparison.OrdinalIgnoreCase))
					throw new Exception("Error Base Installer NotFound");

				Installer.SetInternalUI(InstallUIOptions.Silent);
				using (var session = Installer.OpenPackage(baseinstallername, true))
				{

					string queryPropertyString = "SELECT * FROM `Property` WHERE `Property`=?";
					View propertyView = session.Database.OpenView(queryPropertyString);
					propertyView.Execute(new Record(property));
					// Record fields are 1-based, so field 2 of a Property table row is its Value
					// column.
					value = propertyView.Fetch().GetString(2);
					propertyView.Close();

				}
			}
			catch (Exception)
			{
			}
			return value;
		}

	}
}
