using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WelraRex.Tests
{
	public class InputTests
	{
		[Theory]
		[InlineData(0x41, 0, 0x04, 0)]   // A: a plain key
		[InlineData(0x10, 0, 0, 2)]      // Shift: the plain modifier code
		[InlineData(0xA3, 2, 0, 18)]     // right Ctrl, added to Shift
		[InlineData(0xE8, 0, 0, 0)]      // a key with no HID code
		public void VirtualKeysBecomeHidCodesAndModifierBits(int vk, int modBefore, int hidCode, int hidMod)
		{
			ushort code = (ushort)vk, mod = (ushort)modBefore;
			new VMKClientTcp(null).ConvertWinKeycodeToHidKeyCode(ref code, ref mod);
			Assert.Equal(hidCode, code);
			Assert.Equal(hidMod, mod);
		}

		[Fact]
		public void MouseAndKeysOverTheWindowReachTheDeviceNormalised()
		{
			using (Child device = Child.Device())
			using (TestApp app = new TestApp()) {
				app.ConnectAndStream();
				Size touch = app.UI(() => new Size(app.Form.TouchWidth, app.Form.TouchHeight));
				Point pt = new Point(touch.Width / 2, touch.Height / 4);
				// Positions are scaled to 0..32767 with integer division, e.g. a touch width of
				// 800 and X 400 give 400*32767/800 = 16383.
				string xy = string.Format("{0} {1} True", pt.X * 32767 / touch.Width, pt.Y * 32767 / touch.Height);
				app.X(pt, "click 1");
				device.WaitFor("tcp: LBtnPress " + xy);
				device.WaitFor("tcp: LBtnRelease " + xy);
				app.X(pt, "mousedown 1 sleep 1.2 mouseup 1");  // held: the press is repeated
				// A button held for 1.2 seconds must yield at least three presses at the same
				// point, not just one.
				TestApp.WaitUntil(() => device.Lines.Count(l => l.StartsWith("tcp: LBtnPress " + xy)) >= 3);
				app.X(new Point(0, 0), "click 3");
				device.WaitFor("tcp: RBtnRelease 0 0 True");
				app.X(pt, "key shift+b");
				// Shift alone comes first as code 0 with modifier 2, then the letter arrives with
				// Shift still set, then a release clearing both.
				device.WaitFor("tcp: KeyDown 0 2");
				device.WaitFor("tcp: KeyDown 5 2");
				device.WaitFor("tcp: KeyUp 0 0");
			}
		}

		[Fact]
		public void MouseGoesOverUdpWhenTheDeviceSaysUdp()
		{
			using (Child device = Child.Device("--udp"))
			using (TestApp app = new TestApp()) {
				app.ConnectAndStream();
				app.X(new Point(10, 10), "click 1");
				device.WaitFor("udp: LBtnRelease");
				Assert.EndsWith(" UDP 1", app.Streaming.StartInfo.Arguments);
			}
		}

		[Fact]
		public void AboutOpensCentredFromTheHelpMenuAndTheMenuBarPopup()
		{
			using (TestApp app = new TestApp()) {
				Point placed = Point.Empty;  // the window manager may still move MainForm after it is shown
				// Polls until the form's location is unchanged across one second, so the centring
				// check below is not thrown off by a later move.
				TestApp.WaitUntil(() => { Point before = placed; Thread.Sleep(1000); placed = app.UI(() => app.Form.Location); return before == placed; });
				app.UI(() => app.MenuItem("Help", "About").PerformClick());
				AboutForm about = app.Field<AboutForm>("m_aboutForm");
				Assert.True(app.UI(() => about.Visible));
				Point centred = app.UI(() => new Point(app.Form.Left + (app.Form.Width - about.Width) / 2, app.Form.Top + (app.Form.Height - about.Height) / 2));
				TestApp.WaitUntil(() => app.UI(() => about.Location) == centred, 5000, () => "About is at " + app.UI(() => about.Location) + ", not " + centred);
				app.UI(() => about.Close());
				Assert.False(app.UI(() => about.Visible || about.IsDisposed));
				// A negative client Y is above the client area, on the menu bar; the popup's first
				// item is clicked by a relative offset.
				app.X(new Point(300, -8), "click 3 search --sync --onlyvisible --name \"^Menu PopUp$\" mousemove_relative 15 10 click 1");  // the popup of the menu bar
				TestApp.WaitUntil(() => app.UI(() => about.Visible));
				Assert.Same(about, app.Field<AboutForm>("m_aboutForm"));
			}
		}
	}
}
