/*
 * Checks that MSPFileInfo reads a patch and a base installer written in the text package format,
 * and how it fails on other files. Each test writes its packages into its own temp folder, which
 * Dispose deletes.
 */
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CydaTro.Tests
{
	public class MSPFileInfoTests : IDisposable
	{
		private readonly string _folder = Directory.CreateTempSubdirectory("mspinfo").FullName;

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		private string Package(string name, string text)
		{
			string path = Path.Combine(_folder, name);
			File.WriteAllText(path, text);
			return path;
		}

		[Fact]
		public void ReadsAPatchWithItsQuadaRoKeys()
		{
			var info = new MSPFileInfo(Package("u3.msp",
				"PatchCode\t{11111111-2222-3333-4444-555555555555}\nTargetProductCodes\t{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE};{BBBBBBBB-BBBB-CCCC-DDDD-EEEEEEEEEEEE}\n" +
				"[MsiPatchMetadata]\nProperty\tValue\nDisplayName\tUpdate 3\nDescription\tThird update\nAllowRemoval\t1\nMoreInfoURL\tnot a url\n" +
				"[MsiPatchSequence]\nPatchFamily\tSequence\nQuadaRo\t10.0.3.0\n" +
				"[_QuadaRo]\nKey\tValue\nDeploymentType\t3\nVERSION\t10.0.3\nRTMBUILD\t812\nDEPLOYED\t2026-05-01\nISBAD\tFalse\nISCRITICAL\ttrue\nUPDATENUM\t3\nISREBASED\tTrue\nFULLBASEVERSION\t10.0.0.812\n" +
				"[_QuadaRoCOMReg]\nVersion\n10.0.1.0\n10.0.3.0\n"));

			// Of the two target product codes, the first is taken.
			Assert.Equal(new Guid("AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE"), info.TargetProductCode);
			Assert.Equal(new Guid("11111111-2222-3333-4444-555555555555"), info.UpdateCode);
			Assert.Equal(("Update 3", "Third update", true), (info.DisplayName, info.Description, info.Removable));
			Assert.Equal(new Version(10, 0, 3, 0), info.Sequence);
			// An unparsable MoreInfoURL gives null instead of an error.
			Assert.Null(info.DescriptionURL);
			// The _QuadaRo values are typed. "False" and "true" both read as booleans whatever
			// their case, DEPLOYED reads as a date, RTMBUILD as a number, and VERSION stays text.
			Assert.Equal((3, "10.0.3", 812, new DateTime(2026, 5, 1), false, true, 3, true, "10.0.0.812"),
				(info.DeploymentType, info.Version, info.RTMBuild, info.Deployed, info.IsBad, info.IsCritical, info.UpdateNum, info.IsRebased, info.FullBaseVersion));
			Assert.Equal([new Version(10, 0, 1, 0), new Version(10, 0, 3, 0)], info.RegisterVersions);
		}

		[Fact]
		public void ReadsABaseInstaller()
		{
			var info = new MSPFileInfo(Package("install.msi",
				"[Property]\nProperty\tValue\nTS_PROP_PRODUCTNAME_VERSION\tQuadaRo 10.0\nTS_PROP_THIS_VERSION\t10.0.0.812\nARPURLINFOABOUT\thttps://help.example/\n"));

			// A base installer takes its name and version from its Property table. RTMBuild is the
			// version's last part, 812, and without a sequence table the sequence is 1.0.0.0.
			Assert.Equal(("QuadaRo 10.0", "10.0.0.812", 812), (info.DisplayName, info.Version, info.RTMBuild));
			Assert.Equal(new Version(1, 0, 0, 0), info.Sequence);
			Assert.Equal(new Uri("https://help.example/"), info.DescriptionURL);
			Assert.False(info.Removable);
		}

		[Fact]
		public void RefusesWhatIsNotAReadablePackage()
		{
			// Assert.Throws wants the exact type, so an empty text file must raise a plain
			// Exception. A missing .msi gives an object without a path, not an exception.
			Assert.Throws<Exception>(() => new MSPFileInfo(Package("notes.txt", "")));
			Assert.Throws<InstallerException>(() => new MSPFileInfo(Path.Combine(_folder, "missing.msp")));
			Assert.Null(new MSPFileInfo(Path.Combine(_folder, "missing.msi")).Path);
			Assert.Null(new MSPFileInfo(Package("other.msi", "[Property]\nProperty\tValue\n")).Version);
		}
	}
}
