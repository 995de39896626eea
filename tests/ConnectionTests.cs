/*
 * End-to-end tests that drive the application against a separate device process. They check what
 * reaches that device, what the window and menus show, what is logged and what the streaming
 * client is started with. Most tests open a TestApp and, where needed, a Child device in using
 * blocks, so both are torn down even when an assertion fails. Messages the device received are
 * awaited as text lines in the form RemoteDevice's Print writes: a source, a colon, then the
 * message with its tab separators shown as spaces. Conditions are polled with WaitUntil, with
 * longer timeouts where reconnects or autodiscovery need several rounds.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WelraRex.Tests
{
	public class ConnectionTests
	{
		[Fact]
		public void ConnectAsksTheDeviceSavesItAndStartsTheStreamingClient()
		{
			using (Child device = Child.Device())
			using (TestApp app = new TestApp()) {
				app.ConnectAndStream(alias: "Room 1");
				// Each entry is a message name followed by its fields, so "Administrator secret"
				// is the user and password that were sent.
				foreach (string request in new[] { "AuthenticateRequest Administrator secret", "CapabilityRequest 2025.1.0.34", "LanguagesRequest en-US", "RemoteDisplaysRequest", "RemoteCmdsRequest" }) {
					device.WaitFor("tcp: " + request);
				}
				Assert.Equal("Crestron Remote - Room 1 PC", app.UI(() => app.Form.Text));
				// The test does not check the order of the menus, so both sides are sorted before
				// they are compared.
				Assert.Equal(new[] { "Command", "Display", "Language", "Connection", "Help" }.OrderBy(m => m),
					app.UI(() => app.Field<MainMenu>("mainMenu1").MenuItems.Cast<MenuItem>().Select(m => m.Text).OrderBy(m => m).ToArray()));
				Assert.Equal("Left", app.MenuItem("Display", "Left").Text);
				Assert.Equal("de-DE", app.MenuItem("Language", "de-DE").Text);
				// The saved device list records the address that was connected, in the app's data
				// folder.
				Assert.Contains("\"Address\": \"127.0.0.1\"", File.ReadAllText(Path.Combine(app.DataDir, "DeviceList.json")));
				Assert.Contains("Room 1", app.UI(() => app.Field<ComboBox>("AliasCombo").Items.Cast<string>().ToArray()));
				// A good login is answered with the device port plus one (49500 + 1 = 49501), a
				// 32-digit hex token from Guid.ToString("N") and HID, because the device runs
				// without --udp. The trailing 1 sits in the log-level place named in CSClient's
				// header.
				Assert.Matches(new Regex("^127\\.0\\.0\\.1 49501 [0-9a-f]{32} HID 1$"), app.Streaming.StartInfo.Arguments);
				Assert.False(app.Streaming.HasExited);
				// the window takes the shape of the 1920x1080 display
				Assert.Equal(new Size(1280, 720), app.UI(() => app.Form.ClientSize));
			}
		}

		[Fact]
		public void WrongPasswordShowsInvalidCredentialsAndTheConnectionFields()
		{
			using (Child device = Child.Device())
			using (TestApp app = new TestApp()) {
				// The device answers a wrong password with an empty token and port 0. The test
				// expects that answer to show the credentials message, keep the connection fields
				// visible and start no streaming client.
				app.Connect("127.0.0.1", password: "wrong");
				TestApp.WaitUntil(() => app.Message == VMKClientDef.Msg_InvalidCredential);
				Assert.True(app.ConnectionControlsShown);
				Assert.Null(app.Streaming);
			}
		}

		[Fact]
		public void EmptyAddressIsRefused()
		{
			using (TestApp app = new TestApp()) {
				// An empty address is refused at once, so Message is read directly without
				// waiting.
				app.Connect("");
				Assert.Equal(VMKClientDef.Msg_InvalidIPAddress, app.Message);
				Assert.True(app.ConnectionControlsShown);
			}
		}

		[Fact]
		public void HostNameIsResolvedByAutoDiscovery()
		{
			using (Child device = Child.Device())
			using (TestApp app = new TestApp()) {
				app.Connect("room1");
				TestApp.WaitUntil(() => app.Message == VMKClientDef.Msg_RetryHostname);
				device.WaitFor("discovery: HostNameQuery room1");
				TestApp.WaitUntil(() => app.Streaming != null, 40000);
				Assert.StartsWith("127.0.0.1 49501 ", app.Streaming.StartInfo.Arguments);
			}
		}

		[Fact]
		public void HostNameThatNoDeviceAnswersGivesUpAfterTheThirdFailure()
		{
			using (Child device = Child.Device())
			using (TestApp app = new TestApp()) {
				app.Connect("nosuchroom");
				TestApp.WaitUntil(() => app.Message == VMKClientDef.Msg_InvalidHostname);
				// The count is taken only after the invalid hostname message has appeared, so it
				// covers every query sent before the client gave up: two queries, against the
				// three failures in the test name.
				Assert.Equal(2, device.Lines.Count(l => l.Contains("HostNameQuery nosuchroom")));
				Assert.True(app.ConnectionControlsShown);
			}
		}

		[Fact]
		public void CancelWhileConnectingStopsTheRetries()
		{
			using (TestApp app = new TestApp()) {
				// Nothing listens on the device port here, so each connect fails and the client
				// keeps retrying until Cancel is clicked.
				app.Connect("127.0.0.1");  // no device listens
				TestApp.WaitUntil(() => app.Message == VMKClientDef.Msg_RetryHostname);
				app.UI(() => app.Field<Button>("Cancel").PerformClick());
				Assert.True(app.ConnectionControlsShown);
				// Seven seconds span several of CnTcpHidClientSocket's two-second retry pauses. A
				// retry still running after Cancel would set a message again, so Message must stay
				// null.
				Thread.Sleep(7000);
				Assert.Null(app.Message);
			}
		}

		[Fact]
		public void DisconnectEndsTheStreamingClientAndResetsTheMenus()
		{
			using (Child device = Child.Device())
			using (TestApp app = new TestApp()) {
				app.ConnectAndStream();
				// The streaming process is kept in a local so that its exit can be awaited after
				// the disconnect.
				var streaming = app.Streaming;
				app.UI(() => app.MenuItem("Connection", "Disconnect").PerformClick());
				Assert.True(app.ConnectionControlsShown);
				Assert.True(streaming.WaitForExit(10000));
				// After a disconnect only Help is left; the Command, Display, Language and
				// Connection menus are gone.
				Assert.Equal(new[] { "Help" }, app.UI(() => app.Field<MainMenu>("mainMenu1").MenuItems.Cast<MenuItem>().Select(m => m.Text).ToArray()));
			}
		}

		[Fact]
		public void CommandReachesTheDeviceAndItsFeedbackIsLogged()
		{
			using (Child device = Child.Device())
			using (TestApp app = new TestApp(logLevel: 0)) {
				app.ConnectAndStream(alias: "Room");
				app.UI(() => app.MenuItem("Command", "Power Off").PerformClick());
				// The command goes out with type 2 and its menu text. The device answers with that
				// text plus " done", which the client must log.
				device.WaitFor("tcp: RemoteCmd 2 Power Off");
				TestApp.WaitUntil(() => app.Log("Room").Contains("Received Remote Cmd feedback =Power Off done"));
				string log = app.Log("Room");
				Assert.Contains("==== Log session started", log);
				Assert.Contains("Start tcp hid client, url=127.0.0.1, port=49500", log);
				Assert.DoesNotContain("Send cmd to server", log);  // an Information line, below log level 0
			}
		}

		[Fact]
		public void DeviceRestartReconnectsAndStreamsAgain()
		{
			// The device is not in a using block because it is disposed partway through to drop
			// the connection; the variable is then reused for the restarted device.
			Child device = Child.Device();
			using (TestApp app = new TestApp()) {
				app.ConnectAndStream(alias: "Room");
				var streaming = app.Streaming;
				device.Dispose();
				TestApp.WaitUntil(() => app.Message == VMKClientDef.Msg_Connecting);
				Assert.True(streaming.WaitForExit(10000));
				// Waits for the TCP socket's failed-connect trace, which shows that reconnect
				// attempts keep running while no device listens.
				TestApp.WaitUntil(() => app.Log("Room").Contains("CnTcpHidClientSocket: connect to 127.0.0.1 failed"));
				using (device = Child.Device()) {
					device.WaitFor("tcp: AuthenticateRequest Administrator secret");
					// The wait is up to 40 seconds because the reconnect may first sit out retry
					// pauses, then authenticate again and start a new streaming client.
					TestApp.WaitUntil(() => app.Streaming != null && app.Message == null, 40000);
				}
				// the device's online broadcast is taken as such, not by the next retry alone
				TestApp.WaitUntil(() => app.Log("Room").Contains("Received online broadcat = 127.0.0.1, current connect status=False"));
				Assert.DoesNotContain("Exception on AutoDiscoveryService", app.Log("Room"));
			}
		}

		[Fact]
		public void ChoosingADisplayOrALanguageAsksTheDeviceForIt()
		{
			using (Child device = Child.Device())
			using (TestApp app = new TestApp()) {
				app.ConnectAndStream(alias: "Room");
				app.UI(() => app.MenuItem("Display", "Right").PerformClick());
				device.WaitFor("tcp: RemoteDisplaysRequest DISPLAY2");
				Func<string> size = () => "client size " + app.UI(() => app.Form.ClientSize);
				// Worked fit for DISPLAY2: 800 / 1024 = 0.78125, and 1280 × 0.78125 = 1000, so the
				// client area becomes 1000x800.
				TestApp.WaitUntil(() => app.UI(() => app.Form.ClientSize) == new Size(1000, 800), 30000, size);  // 1280x1024 in 1280x800
				// Maximising through the window manager must let the client area grow past the
				// fitted width. Removing the maximised state must bring back exactly 1000x800.
				app.WindowManager("-b add,maximized_vert,maximized_horz");
				TestApp.WaitUntil(() => app.UI(() => app.Form.ClientSize.Width) > 1000, 30000, size);
				app.WindowManager("-b remove,maximized_vert,maximized_horz");
				TestApp.WaitUntil(() => app.UI(() => app.Form.ClientSize) == new Size(1000, 800), 30000, size);
				// back to the first display: its size again, not one fitted into the last display's
				app.UI(() => app.MenuItem("Display", "Left").PerformClick());
				device.WaitFor("tcp: RemoteDisplaysRequest DISPLAY1");
				TestApp.WaitUntil(() => app.UI(() => app.Form.ClientSize) == new Size(1280, 720), 30000, size);
				app.UI(() => app.MenuItem("Language", "de-DE").PerformClick());
				device.WaitFor("tcp: LanguagesRequest de-DE");
				TestApp.WaitUntil(() => app.Log("Room").Contains("Received languages response, Current lang = de-DE"));
				// The expected 4 matches one request from connecting plus one for each of the
				// three choices above: Right, Left and de-DE.
				TestApp.WaitUntil(() => device.Lines.Count(l => l.StartsWith("tcp: RemoteCmdsRequest")) == 4, 30000, () => string.Join("\n", device.Lines));  // the menus are built again
				// After the rebuild the language menu still offers en-US next to the chosen de-DE.
				Assert.Equal("en-US", app.MenuItem("Language", "en-US").Text);
			}
		}
	}
}
