// Stand-in for the maker's Crestron.Net.Utils.SystemInput: Windows virtual-key codes to USB HID usage codes and modifier bits.
using System;
using System.Collections.Generic;

namespace Crestron.Net.Utils.SystemInput
{
	public static class HIDMgr
	{
		public static int ms_iNormalizeFactor = 32767;
	}

	public static class HIDKeyMap
	{
		static readonly Dictionary<ushort, ushort> ms_modifiers = new Dictionary<ushort, ushort> {
			{ 0x11, 1 }, { 0xA2, 1 }, { 0x10, 2 }, { 0xA0, 2 }, { 0x12, 4 }, { 0xA4, 4 }, { 0x5B, 8 },
			{ 0xA3, 16 }, { 0xA1, 32 }, { 0xA5, 64 }, { 0x5C, 128 }
		};
		static readonly Dictionary<ushort, ushort> ms_codes = BuildCodes();

		static Dictionary<ushort, ushort> BuildCodes()
		{
			var codes = new Dictionary<ushort, ushort>();
			// runs of keys in the same order in both tables: first virtual key, first HID usage, count
			int[,] runs = {
				{ 0x41, 0x04, 26 },  // A-Z
				{ 0x31, 0x1E, 9 },   // 1-9
				{ 0x30, 0x27, 1 },   // 0
				{ 0x0D, 0x28, 1 }, { 0x1B, 0x29, 1 }, { 0x08, 0x2A, 1 }, { 0x09, 0x2B, 1 }, { 0x20, 0x2C, 1 },
				{ 0xBD, 0x2D, 1 }, { 0xBB, 0x2E, 1 }, { 0xDB, 0x2F, 1 }, { 0xDD, 0x30, 1 }, { 0xDC, 0x31, 1 },
				{ 0xBA, 0x33, 1 }, { 0xDE, 0x34, 1 }, { 0xC0, 0x35, 1 }, { 0xBC, 0x36, 1 }, { 0xBE, 0x37, 1 },
				{ 0xBF, 0x38, 1 }, { 0x14, 0x39, 1 },
				{ 0x70, 0x3A, 12 },  // F1-F12
				{ 0x2C, 0x46, 1 }, { 0x91, 0x47, 1 }, { 0x13, 0x48, 1 }, { 0x2D, 0x49, 1 }, { 0x24, 0x4A, 1 },
				{ 0x21, 0x4B, 1 }, { 0x2E, 0x4C, 1 }, { 0x23, 0x4D, 1 }, { 0x22, 0x4E, 1 },
				{ 0x27, 0x4F, 1 }, { 0x25, 0x50, 1 }, { 0x28, 0x51, 1 }, { 0x26, 0x52, 1 },  // arrows
				{ 0x90, 0x53, 1 }, { 0x6F, 0x54, 1 }, { 0x6A, 0x55, 1 }, { 0x6D, 0x56, 1 }, { 0x6B, 0x57, 1 },
				{ 0x61, 0x59, 9 },   // numpad 1-9
				{ 0x60, 0x62, 1 }, { 0x6E, 0x63, 1 }, { 0x5D, 0x65, 1 }
			};
			for (int i = 0; i < runs.GetLength(0); i++) {
				for (int k = 0; k < runs[i, 2]; k++) {
					codes[(ushort)(runs[i, 0] + k)] = (ushort)(runs[i, 1] + k);
				}
			}
			return codes;
		}

		public static ushort ConvertVk2HidMod(ushort vk)
		{
			ushort mod;
			return ms_modifiers.TryGetValue(vk, out mod) ? mod : (ushort)0;
		}

		public static ushort ConvertVk2HidCode(ushort vk)
		{
			ushort code;
			return ms_codes.TryGetValue(vk, out code) ? code : (ushort)0;
		}

		public static void ConvertWKeycodeToHidKeyCode(ref ushort kcode, ref ushort kmod)
		{
			ushort mod = ConvertVk2HidMod(kcode);
			kmod |= mod;
			kcode = (mod > 0) ? (ushort)0 : ConvertVk2HidCode(kcode);
		}
	}
}
