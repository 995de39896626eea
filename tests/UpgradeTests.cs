using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WelraRex.Tests
{
	public class UpgradeTests
	{
		/// <summary>A local upgrade web server serving version.xml and setup.exe (a copy of the CSClient stand-in).</summary>
		static Child Serve(string version, out string url)
		{
			string dir = Path.Combine(Path.GetTempPath(), "welrarex-upgrade-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			// The file is in INI form, sections and keys, despite its name.
			File.WriteAllText(Path.Combine(dir, "version.xml"), "[Current]\r\nversion=" + version + "\r\nfile=setup.exe\r\n");
			File.Copy(Path.Combine(TestApp.Bin, "CSClient.exe"), Path.Combine(dir, "setup.exe"));
			// Port 0 lets the system choose a free port. -u makes the "Serving HTTP" line with
			// that port appear at once.
			Child server = new Child("python3", "-u -m http.server 0 --bind 127.0.0.1", dir);
			url = "http://127.0.0.1:" + Regex.Match(server.WaitFor("Serving HTTP"), "port (\\d+)").Groups[1].Value;
			return server;
		}

		static void Bypass(string dataDir, string url)
		{
			// This file points the program at the local server instead of its usual upgrade
			// location.
			File.WriteAllText(Path.Combine(dataDir, "UpgradeBypass.ini"), "[BYPASS]\r\nURL=" + url + "\r\n");
		}

		/// <summary>Clicks the upgrade balloon, then confirms with OK (Return) the upgrade that it asks about.</summary>
		static void ClickBalloonAndConfirm()
		{
			// --sync waits without end, so timeout bounds it to 20 s. A search can list several
			// windows; the first is used.
			string balloon = TestApp.Run("timeout", "20 xdotool search --sync --onlyvisible --name \"Click here to start upgrading.\"");
			TestApp.Run("xdotool", "mousemove --window " + balloon.Split('\n')[0] + " 20 20 click 1");
			string dialog = TestApp.Run("timeout", "20 xdotool search --sync --onlyvisible --name \"Upgrade information\"");
			// Empty output means the dialog did not appear before the timeout.
			Assert.NotEqual("", dialog);
			TestApp.Run("xdotool", "windowactivate --sync " + dialog.Split('\n')[0] + " key Return");
		}

		[Theory]
		[InlineData("[Current]\r\nversion=2025.1.0.34\r\n", false)]  // the program's own version
		[InlineData("[Other]\r\nversion=2025.1.0.34\r\n", true)]     // no such section: the default, no version
		[InlineData("[Current]\r\nfile=setup.exe\r\n", true)]        // no such key
		public void VersionFileDecidesWhetherAnUpdateIsNeeded(string versionXml, bool needed)
		{
			// NewDataDir sets XDG_DATA_HOME, so UpgradeManager reads the version file from this
			// new folder.
			string upgradeDir = Path.Combine(TestApp.NewDataDir(), "Upgrade");
			Directory.CreateDirectory(upgradeDir);
			File.WriteAllText(Path.Combine(upgradeDir, "version.xml"), versionXml);
			Assert.Equal(needed, new UpgradeManager().NeedUpdate());
		}

		[Fact]
		public void SameVersionDownloadsNothingMore()
		{
			string url;
			using (Child server = Serve("2025.1.0.34", out url))
			using (TestApp app = new TestApp(dir => Bypass(dir, url))) {
				server.WaitFor("GET /version.xml");
				// This gives the program time to ask for setup.exe if it were going to.
				Thread.Sleep(4000);
				Assert.DoesNotContain(server.Lines, l => l.Contains("setup.exe"));
				Assert.Null(app.Field<NotifyIcon>("UpgradeNotifyIcon"));
			}
		}

		[Fact]
		public void NewerVersionIsAnnouncedAndConfirmingItStartsSetupAndEndsTheProgram()
		{
			// Set up before starting the program, which inherits XDG_DATA_HOME and so reads this
			// data folder.
			string url, dataDir = TestApp.NewDataDir();
			using (Child server = Serve("2099.1.0.1", out url)) {
				Bypass(dataDir, url);
				// the program itself, started from its folder: confirming the upgrade ends it
				using (Child program = new Child("mono", "WelraRex.exe")) {
					// announced also while the window is not the active one
					TestApp.Run("timeout", "20 xdotool search --sync --onlyvisible --name \"^Crestron Remote$\" windowminimize");
					server.WaitFor("GET /setup.exe");
					// Nothing may be started before the upgrade is confirmed.
					Assert.DoesNotContain(program.Lines, l => l.Contains("CSClient: "));
					ClickBalloonAndConfirm();
					Assert.True(File.Exists(Path.Combine(dataDir, "Upgrade", "setup.exe")));
					program.WaitFor("CSClient: ");  // setup.exe, a copy of the CSClient stand-in, prints its (no) arguments
					Assert.True(program.HasExited(15000));
					// The started setup.exe copy keeps running; "." in the pattern matches the
					// path separator.
					TestApp.Run("pkill", "-f Upgrade.setup.exe");
				}
			}
		}
	}
}
