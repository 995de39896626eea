// Stand-in for the maker's Crestron.Net.Utils.Win32.PInvoke. user32 and kernel32 are not on this
// machine, so each call does the same work through Windows Forms, on this program's own windows:
// the low-level hooks are message filters, and a window handle is a Control's Handle.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Crestron.Net.Utils.Win32
{
	public static class PInvoke
	{
		public delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);
		public delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);
		public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		public enum HookType { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14 }

		public const int HC_ACTION = 0;
		public const bool ABSOLUTE = true;

		public static class Messages
		{
			public const int WM_CLOSE = 0x10, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
			public const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct POINT { public int x; public int y; }

		[StructLayout(LayoutKind.Sequential)]
		public struct MSLLHOOKSTRUCT
		{
			public POINT pt;
			public uint mouseData;
			public uint flags;
			public uint time;
			public IntPtr dwExtraInfo;
		}

		/// <summary>A low-level hook: hands this program's mouse or key messages to the hook procedure.</summary>
		class HookFilter : IMessageFilter
		{
			readonly bool m_bMouse;
			readonly Func<int, IntPtr, IntPtr, IntPtr> m_proc;

			public HookFilter(bool bMouse, Func<int, IntPtr, IntPtr, IntPtr> proc) { m_bMouse = bMouse; m_proc = proc; }

			/// <summary>
			/// Unlike a real low-level hook, which sees input across the desktop, this sees only
			/// messages sent to this program's own controls.
			/// </summary>
			public bool PreFilterMessage(ref Message m)
			{
				bool bMouse = m.Msg >= Messages.WM_MOUSEMOVE && m.Msg <= Messages.WM_RBUTTONUP;
				bool bKey = m.Msg >= Messages.WM_KEYDOWN && m.Msg <= Messages.WM_SYSKEYUP;
				Control c = Control.FromHandle(m.HWnd);
				if (c == null || (m_bMouse ? !bMouse : !bKey)) {
					return false;
				}
				IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MSLLHOOKSTRUCT)));
				try {
					if (m_bMouse) {
						int lp = m.LParam.ToInt32();
						Point pt = c.PointToScreen(new Point((short)(lp & 0xffff), (short)(lp >> 16)));
						// Only pt is filled and mouseData, flags and time stay zero, whereas
						// Windows sets them all.
						Marshal.StructureToPtr(new MSLLHOOKSTRUCT { pt = new POINT { x = pt.X, y = pt.Y } }, lParam, false);
					}
					else {
						// Only the virtual-key code is written, whereas Windows fills the whole
						// KBDLLHOOKSTRUCT.
						Marshal.WriteInt32(lParam, m.WParam.ToInt32());
					}
					return m_proc(HC_ACTION, (IntPtr)m.Msg, lParam) != IntPtr.Zero;
				}
				finally {
					Marshal.FreeHGlobal(lParam);
				}
			}
		}

		static readonly Dictionary<IntPtr, HookFilter> ms_hooks = new Dictionary<IntPtr, HookFilter>();
		static int ms_iNextHookId = 1;

		static IntPtr AddHook(bool bMouse, Func<int, IntPtr, IntPtr, IntPtr> proc)
		{
			HookFilter filter = new HookFilter(bMouse, proc);
			lock (ms_hooks) {
				IntPtr id = (IntPtr)ms_iNextHookId++;
				ms_hooks[id] = filter;
				Application.AddMessageFilter(filter);
				return id;
			}
		}

		public static IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, int dwThreadId)
		{
			return AddHook(true, (n, w, l) => lpfn(n, w, l));
		}

		public static IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, int dwThreadId)
		{
			return AddHook(false, (n, w, l) => lpfn(n, w, l));
		}

		public static bool UnhookWindowsHookEx(IntPtr hhk)
		{
			lock (ms_hooks) {
				HookFilter filter;
				if (!ms_hooks.TryGetValue(hhk, out filter)) {
					return false;
				}
				ms_hooks.Remove(hhk);
				Application.RemoveMessageFilter(filter);
				return true;
			}
		}

		public static IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam)
		{
			// Always zero and no next hook runs, unlike Windows, which passes the event down the
			// hook chain.
			return IntPtr.Zero;
		}

		public static IntPtr GetModuleHandle(string lpModuleName)
		{
			return IntPtr.Zero;
		}

		public static IntPtr GetForegroundWindow()
		{
			Form form = Form.ActiveForm;
			return (form == null) ? IntPtr.Zero : form.Handle;
		}

		public static bool ScreenToClient(IntPtr hWnd, ref Point lpPoint)
		{
			Control c = Control.FromHandle(hWnd);
			if (c == null) {
				return false;
			}
			lpPoint = c.PointToClient(lpPoint);
			return true;
		}

		public static bool PostMessage(IntPtr hWnd, int msg, int wParam, int lParam)
		{
			Form form = Control.FromHandle(hWnd) as Form;
			if (form == null || msg != Messages.WM_CLOSE) {
				// Only WM_CLOSE to this program's forms is handled, whereas Windows posts any
				// message to any window.
				return false;
			}
			form.BeginInvoke(new MethodInvoker(form.Close));
			return true;
		}

		public static bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam)
		{
			List<Form> forms = new List<Form>();
			// Lists only this program's open forms, whereas Windows enumerates every top-level
			// window.
			foreach (Form form in Application.OpenForms) {
				forms.Add(form);
			}
			foreach (Form form in forms) {
				if (!lpEnumFunc(form.Handle, lParam)) {
					break;
				}
			}
			return true;
		}

		public static int GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId)
		{
			bool bOwn = Control.FromHandle(hWnd) != null;
			lpdwProcessId = bOwn ? System.Diagnostics.Process.GetCurrentProcess().Id : 0;
			// Gives the calling thread's managed id, not the id of the thread that created the
			// window as Windows does.
			return bOwn ? System.Threading.Thread.CurrentThread.ManagedThreadId : 0;
		}

		public static int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount)
		{
			Control c = Control.FromHandle(hWnd);
			string text = (c == null) ? "" : c.Text;
			if (text.Length > nMaxCount - 1) {
				text = text.Substring(0, nMaxCount - 1);
			}
			lpString.Clear().Append(text);
			return text.Length;
		}

		public static int SetParent(IntPtr hWndChild, IntPtr hWndNewParent)
		{
			Control child = Control.FromHandle(hWndChild), parent = Control.FromHandle(hWndNewParent);
			if (child == null || parent == null) {
				return 0;
			}
			IntPtr hWndOld = (child.Parent == null) ? IntPtr.Zero : child.Parent.Handle;
			if (child is Form) {
				((Form)child).TopLevel = false;
			}
			child.Parent = parent;
			return hWndOld.ToInt32();
		}

		public static int SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags)
		{
			const int SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_SHOWWINDOW = 0x40;
			Control c = Control.FromHandle(hWnd);
			if (c == null) {
				return 0;
			}
			if ((uFlags & SWP_NOMOVE) == 0) {
				c.Location = new Point(X, Y);
			}
			if ((uFlags & SWP_NOSIZE) == 0) {
				c.Size = new Size(cx, cy);
			}
			if ((uFlags & SWP_SHOWWINDOW) != 0) {
				c.Show();
			}
			return 1;
		}

		public static int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName)
		{
			string value = lpDefault ?? "";
			if (File.Exists(lpFileName)) {
				string section = null;
				foreach (string raw in File.ReadAllLines(lpFileName)) {
					string line = raw.Trim();
					int eq = line.IndexOf('=');
					if (line.StartsWith("[") && line.EndsWith("]")) {
						section = line.Substring(1, line.Length - 2).Trim();
					}
					else if (eq > 0 && string.Equals(section, lpAppName, StringComparison.OrdinalIgnoreCase)
							&& string.Equals(line.Substring(0, eq).Trim(), lpKeyName, StringComparison.OrdinalIgnoreCase)) {
						value = line.Substring(eq + 1).Trim();
						break;
					}
				}
			}
			if (value.Length > nSize - 1) {
				value = value.Substring(0, nSize - 1);
			}
			lpReturnedString.Clear().Append(value);
			return value.Length;
		}
	}
}
