using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller.Package;
using System;
using System.Collections.Generic;
using System.Linq;
using Version = System.Version;

namespace CydaTro
{
	/// <summary>
	/// Reads display and version data from a base .msi or a patch .msp into one record. Program
	/// compares the Sequence property against installed patches to decide whether a patch is newer.
	/// </summary>
	public class MSPFileInfo
	{
		/// <summary>
		/// The file extension picks the branch, and any extension other than msi or msp throws. In
		/// the .msi branch any failure returns early, leaving later properties at their defaults.
		/// In the .msp branch, failures of the required queries reach the caller.
		/// </summary>
		public MSPFileInfo(string packagePath)
		{
			bool regularMSI = false;

			// Matching on the end of the extension accepts ".msi" and ".MSI" alike. A path with no
			// extension matches neither and throws.
			if (System.IO.Path.GetExtension(packagePath).EndsWith("msi", StringComparison.OrdinalIgnoreCase))
				regularMSI = true;
			else if (System.IO.Path.GetExtension(packagePath).EndsWith("msp", StringComparison.OrdinalIgnoreCase))
				regularMSI = false;
			else
				throw new System.Exception("Properties.UiStrings.ErrorNotAPatchFile");

			if (regularMSI)
			{
				try
				{
					Installer.SetInternalUI(InstallUIOptions.Silent);
					// The package is opened with machine state ignored, so it is only read and not
					// evaluated against installed products.
					using (var session = Installer.OpenPackage(packagePath, true))
					{
						Path = packagePath;
						System.IO.FileInfo finfo = new System.IO.FileInfo(packagePath);
						Size = finfo.Length;
						var nameproperty = session.Database.ExecuteStringQuery("SELECT Value FROM Property WHERE Property='TS_PROP_PRODUCTNAME_VERSION'");
						DisplayName = nameproperty[0];
						Description = nameproperty[0];
						Removable = false;
						var rtmversion = session.Database.ExecuteStringQuery("SELECT Value FROM Property WHERE Property='TS_PROP_THIS_VERSION'");
						// Revision is the fourth component: "5.2.0.1234" gives RTMBuild 1234, and
						// a three-part "5.2.0" gives -1.
						Version v = new Version(rtmversion[0]);
						RTMBuild = v.Revision;
						Version = rtmversion[0];
						var desc = session.Database.ExecuteStringQuery("SELECT Value FROM Property WHERE Property='ARPURLINFOABOUT'");
						// A missing or malformed URL leaves DescriptionURL null instead of failing
						// the read.
						try { this.DescriptionURL = new Uri(desc[0]); } catch (Exception) { }
						// Every base .msi gets the same Sequence, 1.0.0.0.
						this.Sequence = new Version("1.0.0.0");
						this.DeploymentType = 6;
						this.Deployed = finfo.CreationTime;
						this.IsBad = false;
						this.IsCritical = false;
						this.UpdateNum = 0;
					}
				}
				catch (Exception)
				{
					// Properties assigned before the failing step keep their values. Everything
					// after it stays at its default.
					return;
				}
			}
			else
			{
				using (var pack = new PatchPackage(packagePath))
				{
					Path = packagePath;
					System.IO.FileInfo finfo = new System.IO.FileInfo(packagePath);
					Size = finfo.Length;
					// Only the first target product code is kept, even if the patch lists several.
					this.TargetProductCode = new Guid(pack.GetTargetProductCodes()[0]);
					this.UpdateCode = new Guid(pack.PatchCode);
					var nameproperty = pack.ExecuteStringQuery("SELECT Value FROM MsiPatchMetadata WHERE Property='DisplayName'");
					DisplayName = nameproperty[0];
					var descriptionproperty = pack.ExecuteStringQuery("SELECT Value FROM MsiPatchMetadata WHERE Property='Description'");
					Description = descriptionproperty[0];
					var removable = pack.ExecuteIntegerQuery("SELECT Value FROM MsiPatchMetadata WHERE Property='AllowRemoval'");
					// AllowRemoval 0 means not removable; any other number counts as removable.
					Removable = (removable[0] != 0);
					var seqinfo = pack.ExecuteStringQuery("SELECT Sequence FROM MsiPatchSequence");
					this.Sequence = new Version(seqinfo[0]);
					var uri = pack.ExecuteStringQuery("SELECT Value FROM MsiPatchMetadata WHERE Property='MoreInfoURL'");
					try
					{
						this.DescriptionURL = new Uri(uri[0]);
					}
					catch (Exception)
					{
						//Do nothing
					}

					// This optional table holds key/value pairs. A key is read only if it is
					// listed, so absent keys leave defaults. One try covers all keys, so a value
					// that fails to parse stops the reading of every key after it.
					if (pack.Tables.Contains("_QuadaRo"))
					{
						try
						{
							var props = pack.ExecuteStringQuery("SELECT `Key` FROM `_QuadaRo`");
							if (props != null)
							{
								if (props.Contains("DeploymentType"))
								{
									IList<string> results = pack.ExecuteStringQuery("SELECT `Value` FROM `_QuadaRo` WHERE `Key` = 'DeploymentType'");
									if (results != null)
									{
										this.DeploymentType = int.Parse(results[0]);
									}
								}

								if (props.Contains("VERSION"))
								{
									IList<string> results = pack.ExecuteStringQuery("SELECT `Value` FROM `_QuadaRo` WHERE `Key` = 'VERSION'");
									if (results != null)
									{
										Version = results[0];
									}
								}
								if (props.Contains("RTMBUILD"))
								{
									IList<string> results = pack.ExecuteStringQuery("SELECT `Value` FROM `_QuadaRo` WHERE `Key` = 'RTMBUILD'");
									if (results != null)
									{
										RTMBuild = int.Parse(results[0]);
									}
								}

								if (props.Contains("DEPLOYED"))
								{
									IList<string> results = pack.ExecuteStringQuery("SELECT `Value` FROM `_QuadaRo` WHERE `Key` = 'DEPLOYED'");
									if (results != null)
									{
										Deployed = DateTime.Parse(results[0]);
									}
								}

								if (props.Contains("ISBAD"))
								{
									IList<string> results = pack.ExecuteStringQuery("SELECT `Value` FROM `_QuadaRo` WHERE `Key` = 'ISBAD'");
									if (results != null)
									{
										// Only the first character counts, in any case: "True" or
										// "t" give true, "false" or "yes" give false. An empty
										// value throws.
										IsBad = results[0].ToLower()[0] == 't';
									}
								}

								if (props.Contains("ISCRITICAL"))
								{
									IList<string> results = pack.ExecuteStringQuery("SELECT `Value` FROM `_QuadaRo` WHERE `Key` = 'ISCRITICAL'");
									if (results != null)
									{
										IsCritical = results[0].ToLower()[0] == 't';
									}
								}

								if (props.Contains("UPDATENUM"))
								{
									IList<string> results = pack.ExecuteStringQuery("SELECT `Value` FROM `_QuadaRo` WHERE `Key` = 'UPDATENUM'");
									if (results != null)
									{
										UpdateNum = int.Parse(results[0]);
									}
								}

								if (props.Contains("ISREBASED"))
								{
									IList<string> results = pack.ExecuteStringQuery("SELECT `Value` FROM `_QuadaRo` WHERE `Key` = 'ISREBASED'");
									if (results != null)
									{
										IsRebased = results[0].ToLower()[0] == 't';
									}
								}
								if (props.Contains("FULLBASEVERSION"))
								{
									IList<string> results = pack.ExecuteStringQuery("SELECT `Value` FROM `_QuadaRo` WHERE `Key` = 'FULLBASEVERSION'");
									if (results != null)
									{
										FullBaseVersion = results[0];
									}

								}

							}

						}
						catch (Exception)
						{
						}

					}

					// Each returned value must parse as a Version. A bad one ends the loop,
					// keeping the versions parsed before it.
					if (pack.Tables.Contains("_QuadaRoCOMReg"))
					{
						try
						{
							IList<string> results = pack.ExecuteStringQuery("SELECT * FROM _QuadaRoCOMReg");
							// RegisterVersions stays null when the table is absent.
							RegisterVersions = new List<System.Version>();
							foreach (string version in results)
							{
								RegisterVersions.Add(new System.Version(version));
							}
						}
						catch (Exception)
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// Date deployed
		/// </summary>
		public DateTime Deployed { get; private set; }

		/// <summary>
		/// Product revision package applies to
		/// </summary>
		public Guid TargetProductCode { get; private set; }

		/// <summary>
		/// Unique Guid for existing patch
		/// </summary>
		public Guid UpdateCode { get; private set; }

		/// <summary>
		/// Onscreen name of the update
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// Bitfield representing whether import, install, despose, or some combination of those actions shoudl be used
		/// </summary>
		public int DeploymentType { get; private set; }

		/// <summary>
		/// The product update number
		/// </summary>
		public int UpdateNum { get; private set; }

		/// <summary>
		/// Set to true if the update can be removed from the user's machine 
		/// </summary>
		public bool Removable { get; private set; }

		/// <summary>
		/// Version number of the update
		/// </summary>
		public Version Sequence { get; private set; }

		/// <summary>
		/// Onscreen description of update
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Web site for more information about the update
		/// </summary>
		public Uri DescriptionURL { get; set; }

		/// <summary>
		/// Local file path to package
		/// </summary>
		public string Path { get; private set; }

		/// <summary>
		/// File size in bytes
		/// </summary>
		public long Size { get; private set; }

		/// <summary>
		/// The Revision part of the version
		/// </summary>
		public int RTMBuild { get; private set; }

		/// <summary>
		/// String representation of the product version
		/// </summary>
		public string Version { get; private set; }

		/// <summary>
		/// For the patches that contain the _QuadaRoCOMReg table, this is the list of versions of the .NET AddIn
		/// assembly that should be registered with the product.
		/// </summary>
		public List<System.Version> RegisterVersions { get; private set; }

		/// <summary>
		/// Is true if the update is deemed to be bad and should be uninstalled
		/// </summary>
		public bool IsBad { get; private set; }

		/// <summary>
		/// Is true if the update is deemed to be critical and should be installed
		/// </summary>
		public bool IsCritical { get; private set; }

		/// <summary>
		/// Is true if the update is a rebased release
		/// </summary>
		public bool IsRebased { get; private set; }

		/// <summary>
		/// The Full Base Version of a rebased release
		/// </summary>
		public string FullBaseVersion { get; private set; }

		public override string ToString()
		{
			return string.Format("Name: {0},\nUpdate Code: {1},\nTarget Code: {2},\nRemovable: {3},\nSequence: {4},\nDescription URL: {5},\nPath: {6},\nRTMBuild: {7},\nVersion: {8},\nIsRebased: {9},\nFullBaseVersion: {10}", DisplayName, UpdateCode, TargetProductCode, Removable, Sequence, DescriptionURL, Path, RTMBuild, Version, IsRebased, FullBaseVersion);
		}
	}
}
