/*
 * Runs the built updater under mono and checks what it copies, applies and launches. The
 * constructor resets the product's Patches and Install folders, links the backslash-named folders
 * to them and copies the build into a work folder. Each test sets the update list with -v, writes
 * the listed files, then runs the program again without it. The process's home, data and registry
 * folders lie inside the work folder, so applied patches, the installer log and a pending restart
 * can be read or arranged there.
 */
using System.Diagnostics;
using System.Xml;
using Xunit;

namespace CydaTro.Tests
{
	/// <summary>
	/// Runs CydaTro.exe with mono in a folder holding the update files, as users run it. Under Mono the
	/// program's data folders are under /usr/share, and the code's '\' stay in one folder name: the test
	/// prepares them as the README says, as links to the nested folders. The windows shown are read from
	/// mono's trace of MessageBox.Show and Control.Show; a message box ends the process.
	/// </summary>
	public class UpdaterRunTests : IDisposable
	{
		private const string Product = "/usr/share/QuadaRo Technologies/QuadaRo/Versions/10.0";
		private const string ProductCode = "{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE}";
		private const string Box = "ENTER: System.Windows.Forms.MessageBox:Show";
		private readonly string _work = Directory.CreateTempSubdirectory("cydatro").FullName;

		public UpdaterRunTests()
		{
			if (Directory.Exists(Product))
				Directory.Delete(Product, true);
			foreach (string name in new[] { "Patches", "Install" })
			{
				Directory.CreateDirectory(Path.Combine(Product, name));
				// The program's paths keep '\' inside one folder name. A real folder left under
				// that name is removed and replaced by a link to the nested folder; an existing
				// link is kept.
				var link = new DirectoryInfo(@"/usr/share/QuadaRo Technologies\QuadaRo\Versions\10.0\" + name);
				if (link.Exists && link.LinkTarget == null)
					link.Delete(true);
				if (link.LinkTarget == null)
					link.CreateAsSymbolicLink(Path.Combine(Product, name));
			}
			var bin = new DirectoryInfo(AppContext.BaseDirectory).Parent!;
			// bin is the build configuration folder above the test's framework folder. The
			// updater's output for the same configuration, its config file included, is copied
			// beside the update files.
			string built = Path.Combine(bin.FullName, "../../../../src/CydaTro/bin", bin.Name, "net48");
			foreach (string file in Directory.GetFiles(built))
				File.Copy(file, Path.Combine(_work, Path.GetFileName(file)));
			File.WriteAllText(Path.Combine(Product, "Install/install.msi"), "[Property]\nProperty\tValue\nTS_PROP_THIS_VERSION\t10.0.0.100\n");
		}

		public void Dispose()
		{
			Directory.Delete(_work, true);
		}

		/// <summary>Runs the updater; returns its trace, up to the first message box shown.</summary>
		private string Run(params string[] args)
		{
			var start = new ProcessStartInfo("mono") { WorkingDirectory = _work, RedirectStandardOutput = true };
			start.ArgumentList.Add("--trace=M:System.Windows.Forms.MessageBox:Show,M:System.Windows.Forms.Control:Show");
			start.ArgumentList.Add("CydaTro.exe");
			foreach (string arg in args)
				start.ArgumentList.Add(arg);
			// HOME holds the Desktop where the installer log is written. Under mono,
			// LocalApplicationData follows XDG_DATA_HOME, so applied patches land in
			// data/WindowsInstaller, which Installed reads.
			start.Environment["HOME"] = _work;
			start.Environment["XDG_DATA_HOME"] = Path.Combine(_work, "data");
			// Mono keeps its registry as folders here, so the patch test creates a key folder to
			// mark a restart as pending.
			start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(_work, "registry");
			using Process process = Process.Start(start)!;
			string trace = "";
			for (string? line = process.StandardOutput.ReadLine(); line != null; line = process.StandardOutput.ReadLine())
			{
				trace += line + "\n";
				if (line.Contains(Box))
				{
					// A message box waits for a user, so the process is killed as soon as the
					// trace shows one. The returned trace ends with that box's call and its text.
					process.Kill();
					break;
				}
			}
			process.WaitForExit();
			return trace;
		}

		private void Update(string list, params string[] files)
		{
			Assert.DoesNotContain(Box, Run("-v", list));
			// Each listed file holds its own name as content, so a test can recognise the copy, as
			// with b.dat below.
			foreach (string file in files)
				File.WriteAllText(Path.Combine(_work, file), file);
		}

		private void Patch(string name, string sequence, string patchCode)
		{
			File.WriteAllText(Path.Combine(_work, name), $"PatchCode\t{patchCode}\nTargetProductCodes\t{ProductCode}\n" +
				"[MsiPatchMetadata]\nProperty\tValue\nDisplayName\tUpdate\nDescription\tUpdate\nAllowRemoval\t0\nMoreInfoURL\thttps://help.example/\n" +
				$"[MsiPatchSequence]\nPatchFamily\tSequence\nQuadaRo\t{sequence}\n");
		}

		private string[] Installed()
		{
			string folder = Path.Combine(_work, "data/WindowsInstaller", ProductCode);
			return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).ToArray()! : [];
		}

		[Fact]
		public void SetsTheUpdateListInTheConfig()
		{
			// The quotes around the argument are dropped in the saved list; the '$' is kept.
			Assert.DoesNotContain(Box, Run("-v", "\"a.txt;$b.msp\""));

			var config = new XmlDocument();
			config.Load(Path.Combine(_work, "CydaTro.exe.config"));
			Assert.Equal("a.txt;$b.msp", config.SelectSingleNode("configuration/applicationSettings/CydaTro.Properties.Settings/setting[@name='UpdateFileName']/value")!.InnerText);
		}

		[Fact]
		public void CopiesTheListedFilesIntoPatches()
		{
			Update("a.txt;b.dat", "a.txt", "b.dat");

			Assert.DoesNotContain(Box, Run());
			Assert.Equal("b.dat", File.ReadAllText(Path.Combine(Product, "Patches/b.dat")));
			Assert.True(File.Exists(Path.Combine(Product, "Patches/a.txt")));
		}

		[Fact]
		public void ShowsWhatIsMissing()
		{
			Update("a.txt;b.dat", "a.txt");
			Assert.Matches(@"The update file b\.dat was not found\.\], \[STRING:\w+:QuadaRo Update\]\)", Run());
			// a.txt, listed first, is copied before the box for the missing b.dat appears.
			Assert.True(File.Exists(Path.Combine(Product, "Patches/a.txt")));

			File.Delete(Path.Combine(_work, "CydaTro.exe.config"));
			Assert.Contains("The configuration file " + Path.Combine(_work, "CydaTro.exe.config") + " was not found.", Run());

			Directory.Delete(Path.Combine(Product, "Patches"), true);
			Assert.Contains("Patches folder was not found", Run());
		}

		[Fact]
		public void AppliesOnlyAPatchNewerThanTheInstalledOnes()
		{
			const string first = "{11111111-0000-0000-0000-000000000001}", second = "{11111111-0000-0000-0000-000000000002}";
			Directory.CreateDirectory(Path.Combine(_work, "Desktop"));
			Update("$u.msp");

			Patch("u.msp", "10.0.0.50", first);
			Assert.DoesNotContain(Box, Run());
			Assert.Empty(Installed());

			Patch("u.msp", "10.0.1.0", first);
			string applied = Run();
			Assert.DoesNotContain(Box, applied);
			Assert.Matches(@"ENTER: System\.Windows\.Forms\.Control:Show \(\)\(this:\w+\[CydaTro\.Processing ", applied);
			Assert.Equal([first + ".msp"], Installed());
			Assert.False(File.Exists(Path.Combine(Product, "Patches/u.msp")));
			Assert.Contains("Applied patch " + first, File.ReadAllText(Path.Combine(_work, "Desktop/TS_INSTALLER_LOG.log")));

			Patch("u.msp", "10.0.0.200", second);
			Assert.DoesNotContain(Box, Run());
			Assert.Equal([first + ".msp"], Installed());
			Assert.False(File.Exists(Path.Combine(Product, "Patches/u.msp")));

			Patch("u.msp", "10.0.2.0", second);
			Directory.CreateDirectory(Path.Combine(_work, "registry/LocalMachine/software/microsoft/windows/currentversion/windowsupdate/auto update/rebootrequired"));
			Assert.Contains("restart of the computer is pending", Run());
			Assert.Equal([first + ".msp"], Installed());
		}

		[Fact]
		public void AppliesNothingFromAnUnreadablePatch()
		{
			Update("$u.msp", "u.msp");

			// The listed u.msp holds only its own name, so opening it as a patch fails.
			Assert.Contains("Error: Not a patch package", Run());
			Assert.Empty(Installed());
		}

		[Fact]
		public void LaunchesABootstrapperWithTheCommandLine()
		{
			Update("$setup.exe");
			File.WriteAllText(Path.Combine(_work, "setup.exe"), $"#!/bin/sh\necho \"$@\" > \"{_work}/launched\"\n");
			File.SetUnixFileMode(Path.Combine(_work, "setup.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

			Assert.DoesNotContain(Box, Run("now"));
			// The script runs apart from the updater, so its output file is polled up to 50 times
			// at 100 ms, 5 seconds in all.
			for (int i = 0; i < 50 && !File.Exists(Path.Combine(_work, "launched")); i++)
				Thread.Sleep(100);
			// The launched program gets the updater's own path, followed by the updater's command
			// line.
			Assert.Equal(Path.Combine(_work, "CydaTro.exe") + " now", File.ReadAllText(Path.Combine(_work, "launched")).Trim());
			Assert.True(File.Exists(Path.Combine(Product, "Patches/setup.exe")));
		}
	}
}
