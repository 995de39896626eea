// Test helpers: the device stand-in as a process, and MainForm run as Program.Main runs it, on its own UI thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelraRex.Tests
{
	/// <summary>A started program (the device stand-in, CSClient, an http server) whose output lines are kept.</summary>
	sealed class Child : IDisposable
	{
		readonly Process m_proc;
		readonly List<string> m_lines = new List<string>();

		public Child(string file, string args, string workDir = null)
		{
			m_proc = new Process { StartInfo = new ProcessStartInfo(file, args) {
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
				WorkingDirectory = workDir ?? AppDomain.CurrentDomain.BaseDirectory } };
			// Both streams go into one list. Null Data marks the end of a stream. The handlers run
			// on other threads, hence the lock.
			DataReceivedEventHandler keep = (s, e) => { lock (m_lines) { if (e.Data != null) m_lines.Add(e.Data); } };
			m_proc.OutputDataReceived += keep;
			m_proc.ErrorDataReceived += keep;
			m_proc.Start();
			m_proc.BeginOutputReadLine();
			m_proc.BeginErrorReadLine();
		}

		public static Child Device(string extra = "")
		{
			Child device = new Child("mono", "RemoteDevice.exe --port 49500 --password secret --hostname room1 --product \"Room 1 PC\" " +
				"--displays \"DISPLAY1|Left|1920|1080;DISPLAY2|Right|1280|1024\" --languages en-US,de-DE --commands \"Power On,Power Off\" " + extra);
			device.WaitFor("listening");
			return device;
		}

		/// <summary>
		/// A copy, so callers can enumerate it while output keeps arriving.
		/// </summary>
		public List<string> Lines { get { lock (m_lines) { return m_lines.ToList(); } } }

		public string WaitFor(string text, int ms = 30000)
		{
			string line = null;
			// Lines are never consumed: waiting twice for the same text returns the same first
			// line at once.
			TestApp.WaitUntil(() => (line = Lines.FirstOrDefault(l => l.Contains(text))) != null, ms, () => "no line with '" + text + "' in:\n" + string.Join("\n", Lines));
			return line;
		}

		public bool HasExited(int ms)
		{
			return m_proc.WaitForExit(ms);
		}

		public void Dispose()
		{
			// Kill throws InvalidOperationException when the process has already ended; that case
			// is ignored.
			try { m_proc.Kill(); m_proc.WaitForExit(5000); } catch (InvalidOperationException) { }
		}
	}

	/// <summary>MainForm on its own UI thread, with its data folder in a new temporary folder.</summary>
	sealed class TestApp : IDisposable
	{
		public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		public readonly string DataDir;
		public MainForm Form;
		readonly Thread m_ui;

		public TestApp(Action<string> prepare = null, int logLevel = 1)
		{
			DataDir = NewDataDir();
			// Program.Main runs from WelraRex's own folder (README); under the test host, MainForm starts CSClient.exe
			// from the host's folder, Application.StartupPath, so the stand-in is put there as well.
			File.Copy(Path.Combine(Bin, "CSClient.exe"), Path.Combine(Application.StartupPath, "CSClient.exe"), true);
			using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"Software\Crestron Electronics inc.\CrestronRemote")) {
				rk.SetValue("CRLog", logLevel);
			}
			if (prepare != null) {
				prepare(DataDir);
			}
			ManualResetEvent shown = new ManualResetEvent(false);
			// WinForms needs an STA thread. Form is set on this thread and is read elsewhere only
			// after Shown has fired.
			m_ui = new Thread(() => {
				Form = new MainForm();
				Form.Shown += (s, e) => shown.Set();
				Application.Run(Form);
			});
			m_ui.SetApartmentState(ApartmentState.STA);
			m_ui.Start();
			Assert.True(shown.WaitOne(30000), "MainForm was not shown");
		}

		/// <summary>A new, empty data folder (%LOCALAPPDATA%\Crestron\Crestron Remote) for the program.</summary>
		public static string NewDataDir()
		{
			string root = Path.Combine(Path.GetTempPath(), "welrarex-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(root, "Crestron", "Crestron Remote"));
			// This changes the environment of the whole test process and of every program it
			// starts, which is one reason tests run one at a time.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
			Environment.CurrentDirectory = Bin;
			return Path.Combine(root, "Crestron", "Crestron Remote");
		}

		public static void WaitUntil(Func<bool> condition, int ms = 30000, Func<string> what = null)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// The condition is checked before the time, so one that comes true at the last poll
			// still passes. The message is built only on timeout.
			while (!condition()) {
				if (watch.ElapsedMilliseconds > ms) {
					throw new TimeoutException(what == null ? "condition not met" : what());
				}
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Invoke runs f on the UI thread and blocks until it returns.
		/// </summary>
		public T UI<T>(Func<T> f) { return (T)Form.Invoke(f); }
		public void UI(Action a) { Form.Invoke(a); }
		/// <summary>
		/// Private fields are found by name. A renamed field makes GetField give null and the call
		/// fail with NullReferenceException.
		/// </summary>
		public T Field<T>(string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }

		/// <summary>The text of the status message, or null while it is hidden.</summary>
		public string Message { get { return UI(() => Field<Label>("Message").Visible ? Field<Label>("Message").Text : null); } }
		public bool ConnectionControlsShown { get { return UI(() => Field<TextBox>("IPAddr").Visible && Field<Button>("ConnectBtn").Visible); } }
		public Process Streaming { get { return Field<Process>("m_streamingProc"); } }

		public void Connect(string address, string alias = "", string password = "secret")
		{
			UI(() => {
				Field<ComboBox>("AliasCombo").Text = alias;
				Field<TextBox>("IPAddr").Text = address;
				Field<MaskedTextBox>("Password").Text = password;
				Field<Button>("ConnectBtn").PerformClick();
			});
		}

		/// <summary>Connects to the device stand-in and waits until the streaming client runs.</summary>
		public void ConnectAndStream(string address = "127.0.0.1", string alias = "")
		{
			Connect(address, alias);
			// A hidden message means the connect sequence is over. The short sleep lets the menus
			// settle.
			WaitUntil(() => Streaming != null && UI(() => Field<Label>("Message").Visible) == false, 40000, () => "streaming did not start, message: " + Message);
			Thread.Sleep(200);
		}

		public MenuItem MenuItem(string menu, string item)
		{
			// Single throws when the menu or item is missing or appears twice.
			return UI(() => Field<MainMenu>("mainMenu1").MenuItems.Cast<MenuItem>().Single(m => m.Text == menu).MenuItems.Cast<MenuItem>().Single(i => i.Text == item));
		}

		public string Log(string alias)
		{
			// shared, so that the program's own writes to the log go on meanwhile
			using (FileStream log = new FileStream(Path.Combine(DataDir, "Log", "WelraRex_" + alias + ".log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
				return new StreamReader(log).ReadToEnd();
			}
		}

		/// <summary>Moves the real pointer or types on the X display (xdotool), at a point of MainForm's client area.</summary>
		public void X(Point client, string then)
		{
			Point p = UI(() => Form.PointToScreen(client));
			// xdotool chains commands, so "then" runs at the new pointer position.
			Run("xdotool", string.Format("mousemove {0} {1} {2}", p.X, p.Y, then));
			Thread.Sleep(500);
		}

		/// <summary>Asks the window manager to change MainForm's window, as its title bar buttons do.</summary>
		public void WindowManager(string action)
		{
			// wmctrl -r picks the window by its title, which differs once connected.
			Run("wmctrl", "-r \"" + UI(() => Form.Text) + "\" " + action);
		}

		/// <summary>Runs a desktop tool to its end and gives what it printed.</summary>
		public static string Run(string file, string args)
		{
			using (Process p = new Process { StartInfo = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true } }) {
				p.Start();
				// The output is read before waiting, so a full pipe cannot block the tool.
				string output = p.StandardOutput.ReadToEnd().Trim();
				p.WaitForExit();
				return output;
			}
		}

		public void Dispose()
		{
			// Taken before closing, so that a streaming client still running afterwards can be
			// killed.
			Process streaming = Streaming;
			try {
				// BeginInvoke, so a form whose handle is gone throws here instead of blocking.
				Form.BeginInvoke(new MethodInvoker(Form.Close));
			}
			catch (Exception) {
			}
			Assert.True(m_ui.Join(30000), "MainForm did not close");
			try { if (streaming != null && !streaming.HasExited) streaming.Kill(); } catch (Exception) { }
		}
	}
}
