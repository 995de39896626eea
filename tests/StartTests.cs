/*
 * Checks that a saved device list in the data folder fills the alias list at start, and that the
 * selected alias's address, port and user are shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WelraRex.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartListsTheSavedDevicesAndFillsTheSelectedOne()
		{
			// Written by the prepare callback before MainForm is created, so the file is there
			// when the form loads.
			using (TestApp app = new TestApp(dir => File.WriteAllText(Path.Combine(dir, "DeviceList.json"),
				"{ \"Devices\": [ { \"AliasName\": \"Lab\", \"Address\": \"10.1.2.3\", \"Port\": 41000, \"User\": \"admin\" }," +
				" { \"AliasName\": \"Room\", \"Address\": \"room1\", \"Port\": 49500, \"User\": \"Administrator\" } ], \"SelectedAlias\": \"Lab\" }"))) {
				// Aliases keep file order; "Room" is listed but its fields are not shown.
				Assert.Equal(new[] { "Lab", "Room" }, app.UI(() => app.Field<ComboBox>("AliasCombo").Items.Cast<string>().ToArray()));
				Assert.Equal("10.1.2.3", app.UI(() => app.Field<TextBox>("IPAddr").Text));
				Assert.Equal("41000", app.UI(() => app.Field<TextBox>("Port").Text));
				Assert.Equal("admin", app.UI(() => app.Field<TextBox>("UserID").Text));
				Assert.Equal("Crestron Remote", app.UI(() => app.Form.Text));
				Assert.NotNull(app.UI(() => app.Form.Icon));
			}
		}
	}
}
