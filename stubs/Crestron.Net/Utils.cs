// Stand-in for the maker's Crestron.Net.Utils.WinFormHelper and DisplayDeviceInfo.
using System.Drawing;
using System.Windows.Forms;

namespace Crestron.Net.Utils
{
	public static class WinFormHelper
	{
		static float DpiFactor(Form form)
		{
			using (Graphics g = form.CreateGraphics()) {
				return g.DpiX / 96f;
			}
		}

		public static void ScaleForm(Form form)
		{
			float f = DpiFactor(form);
			form.Scale(new SizeF(f, f));
		}

		public static void ScaleFormBackTo100Percent(Form form)
		{
			float f = DpiFactor(form);
			form.Scale(new SizeF(1 / f, 1 / f));
		}
	}

	/// <summary>One remote display, sent by the device as "name|alias|width|height".</summary>
	public class DisplayDeviceInfo
	{
		public string DeviceName { get; private set; } = "";
		public string DeviceNameAlias { get; private set; } = "";
		public int Width { get; private set; }
		public int Height { get; private set; }

		public void ParseDeviceInfo(string info)
		{
			string[] parts = info.Split('|');
			DeviceName = parts[0];
			DeviceNameAlias = (parts.Length > 1 && parts[1].Length > 0) ? parts[1] : DeviceName;
			Width = (parts.Length > 2) ? int.Parse(parts[2]) : 0;
			Height = (parts.Length > 3) ? int.Parse(parts[3]) : 0;
		}
	}
}
