/*
 * Captures system-wide low-level mouse and keyboard input and forwards it to a VMKClientBase, but
 * only while the main form or its streaming window is in the foreground. StartHook stores the form
 * and client in static fields and installs both hooks, and Dispose removes them. StartHook must
 * run first, because the callbacks read the stored form and client. The mouse callback clips
 * events to the form's touch area, turns them into area-relative coordinates and tracks the left
 * and right button state. The keyboard callback converts virtual-key codes to HID codes and keeps
 * a running modifier mask across events.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing;
using Crestron.Net.Utils;
using Crestron.Net.Utils.SystemInput;
using Crestron.Net.Utils.Win32;





namespace WelraRex
{
    public class MKHook
    {
        /// <summary>
        /// Static delegate fields keep the callbacks reachable by the garbage collector for as long
        /// as native code holds the hook pointers passed to SetWindowsHookEx.
        /// </summary>
        private static PInvoke.LowLevelMouseProc ms_procMouse = MouseHookCallback;
        private static PInvoke.LowLevelKeyboardProc ms_procKB = KBHookCallback;

        /// <summary>
        /// Hook handles, where zero means not installed. StartHook and Dispose check this to avoid
        /// installing or unhooking twice, and CallNextHookEx receives these handles.
        /// </summary>
        private static IntPtr ms_hookIDMouse = IntPtr.Zero;
        private static IntPtr ms_hookIDKB = IntPtr.Zero;


        static MainForm ms_vmkForm = null;
        static VMKClientBase m_vmkClient = null;

        /// <summary>
        /// Button state as last reported to the client. Each button event clears the other flag, so
        /// at most one of the two is true.
        /// </summary>
        static bool m_bLBtnDown = false;
        static bool m_bRBtnDown = false;

        /// <summary>
        /// Point of the previous foreground mouse event. It is used to release a held left button
        /// at its last known position when the pointer leaves the touch area.
        /// </summary>
        static Point m_LastPt = new Point(0, 0);

        /// <summary>
        /// Accumulated HID modifier bits for the keys currently held. The mask is sent with every
        /// key event and cleared whenever another window has focus.
        /// </summary>
        static UInt16 m_hidMod = 0;



        public MKHook()
        {
        }

        /// <summary>
        /// Unhooks each installed hook and zeroes its handle so a later StartHook can install it
        /// again. Errors are only logged.
        /// </summary>
        public static void Dispose()
        {
            try
            {
                if (!ms_hookIDMouse.Equals(IntPtr.Zero))
                {
                    PInvoke.UnhookWindowsHookEx(ms_hookIDMouse);
                    ms_hookIDMouse = IntPtr.Zero;
                }

                if (!ms_hookIDKB.Equals(IntPtr.Zero))
                {
                    PInvoke.UnhookWindowsHookEx(ms_hookIDKB);
                    ms_hookIDKB = IntPtr.Zero;
                }
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exception in Dispose, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Always replaces the stored form and client, but installs a hook only if its handle is
        /// still zero. Calling it twice therefore swaps the targets without stacking hooks.
        /// </summary>
        public static void StartHook(MainForm vmkForm, VMKClientBase vmkClient)
        {
            DbgTrace.TraceAlways("StartHook, mainForm={0}, wmkClientTcp={1}", vmkForm, vmkClient);
            ms_vmkForm = vmkForm;
            m_vmkClient = vmkClient;

            try
            {
                if (ms_hookIDMouse.Equals(IntPtr.Zero))
                {
                    ms_hookIDMouse = SetHook(ms_procMouse);
                }
                
                if (ms_hookIDKB.Equals(IntPtr.Zero))
                {
                    ms_hookIDKB = SetHook(ms_procKB);
                }
            }
            catch (Exception e)
            {
                DbgTrace.TraceError("Exeception in StartHook, err={0}", e.Message);
            }
        }

        /// <summary>
        /// Installs a global low-level mouse hook. Thread id 0 covers all threads on the desktop,
        /// and the handle of this process's main module is passed as the hook module.
        /// </summary>
        private static IntPtr SetHook(PInvoke.LowLevelMouseProc proc)
        {
            using (Process curProcess = Process.GetCurrentProcess())
            using (ProcessModule curModule = curProcess.MainModule)
            {
                return PInvoke.SetWindowsHookEx((int)PInvoke.HookType.WH_MOUSE_LL, proc, PInvoke.GetModuleHandle(curModule.ModuleName), 0);
            }
        }

        /// <summary>
        /// Forwards mouse events inside the touch area as absolute, area-relative coordinates.
        /// Every event is still passed down the hook chain, so local input is never blocked.
        /// </summary>
        private static IntPtr MouseHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {      
            try
            {
                if (nCode == PInvoke.HC_ACTION)
                {
                    IntPtr hWnd = PInvoke.GetForegroundWindow();
                    // Input is forwarded only while the form or its streaming window has focus.
                    // Otherwise nothing is sent and the button state is left unchanged.
                    if (hWnd == ms_vmkForm.StreamingHWnd || hWnd == ms_vmkForm.Handle)
                    {
                        PInvoke.MSLLHOOKSTRUCT info = (PInvoke.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(PInvoke.MSLLHOOKSTRUCT));
                        Point pt = new Point(info.pt.x, info.pt.y);
                        // The hook reports screen coordinates, so the point is converted to the
                        // form's client coordinates before the touch-area test.
                        PInvoke.ScreenToClient(ms_vmkForm.Handle, ref pt);

                        if (IsInTouchArea(ref pt))
                        {
                            DbgTrace.TraceLocal("MouseHook, wparam={0}, x={1}, y={2}", wParam, pt.X, pt.Y);

                            // A move with the left button held is sent as another left press, so
                            // the remote side sees a drag rather than a plain move.
                            if ((IntPtr)PInvoke.Messages.WM_MOUSEMOVE == wParam)
                            {
                                if (m_bLBtnDown)
                                {
                                    m_vmkClient.SendLBtnPress(pt.X, pt.Y, PInvoke.ABSOLUTE);
                                }
                                else
                                {
                                    m_vmkClient.SendMouseMove(pt.X, pt.Y, PInvoke.ABSOLUTE);
                                }
                            }
                            else if ((IntPtr)PInvoke.Messages.WM_LBUTTONDOWN == wParam)
                            {
                                m_bLBtnDown = true;
                                m_bRBtnDown = false;

                                m_vmkClient.SendLBtnPress(pt.X, pt.Y, PInvoke.ABSOLUTE);
                            }
                            else if ((IntPtr)PInvoke.Messages.WM_LBUTTONUP == wParam)
                            {
                                m_bLBtnDown = false;
                                m_bRBtnDown = false;

                                m_vmkClient.SendLBtnRelease(pt.X, pt.Y, PInvoke.ABSOLUTE);
                            }
                            else if ((IntPtr)PInvoke.Messages.WM_RBUTTONDOWN == wParam)
                            {
                                // Switching to the right button stops the client's repeating
                                // left-press timer first, so it does not keep firing for a left
                                // button that is now treated as released.
                                if (m_bLBtnDown)
                                {
                                    m_vmkClient.LBPressTimerStop();
                                }

                                m_bRBtnDown = true;
                                m_bLBtnDown = false;

                                m_vmkClient.SendRBtnPress(pt.X, pt.Y, PInvoke.ABSOLUTE);
                            }
                            else if ((IntPtr)PInvoke.Messages.WM_RBUTTONUP == wParam)
                            {
                                m_bRBtnDown = false;
                                m_bLBtnDown = false;

                                m_vmkClient.SendRBtnRelease(pt.X, pt.Y, PInvoke.ABSOLUTE);
                            }
                        }
                        else
                        {
                            // Outside the touch area, a held left button is released on the remote
                            // side. The release uses m_LastPt, which still holds the last in-area,
                            // already relative position, because any event outside the area clears
                            // the flag.
                            if (m_bLBtnDown)
                            {
                                m_vmkClient.LBPressTimerStop();

                                m_vmkClient.SendLBtnRelease(m_LastPt.X, m_LastPt.Y, PInvoke.ABSOLUTE);
                            }

                            m_bLBtnDown = false;
                            m_bRBtnDown = false;
                        }


                        // Stored even when the event falls outside the area, in which case it
                        // holds unadjusted client coordinates.
                        m_LastPt = pt;
                    }
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception in MouseHookCallback, err={0}", ex.Message);
            }

            return PInvoke.CallNextHookEx(ms_hookIDMouse, nCode, wParam, lParam);
        }

        /// <summary>
        /// Tests the client point against the touch rectangle with inclusive edges and, on a hit,
        /// rewrites it through ref to be relative to the area's top-left corner. Example: with left
        /// 100, top 50, width 800 and height 600, (150, 80) becomes (50, 30), and (900, 650) still
        /// counts as inside and becomes (800, 600).
        /// </summary>
        private static bool IsInTouchArea(ref Point pt)
        {
            if (pt.X >= ms_vmkForm.TouchAreaLeft && pt.X <= ms_vmkForm.TouchAreaLeft + ms_vmkForm.TouchWidth &&
                pt.Y >= ms_vmkForm.TouchAreaTop && pt.Y <= ms_vmkForm.TouchAreaTop + ms_vmkForm.TouchHeight)
            {
                pt.X -= ms_vmkForm.TouchAreaLeft;
                pt.Y -= ms_vmkForm.TouchAreaTop;

                DbgTrace.TraceLocal("IsInTouchArea = yes");
                return true;
            }


            return false;
        }


        /// <summary>
        /// Keyboard counterpart of the mouse overload, installing a global low-level keyboard hook
        /// the same way.
        /// </summary>
        private static IntPtr SetHook(PInvoke.LowLevelKeyboardProc proc)
        {
            using (Process curProcess = Process.GetCurrentProcess())
            using (ProcessModule curModule = curProcess.MainModule)
            {
                return PInvoke.SetWindowsHookEx((int)PInvoke.HookType.WH_KEYBOARD_LL, proc, PInvoke.GetModuleHandle(curModule.ModuleName), 0);
            }
        }

        /// <summary>
        /// Converts each key event to a HID code plus a modifier mask and forwards it while the
        /// form or streaming window has focus.
        /// </summary>
        private static IntPtr KBHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                if (nCode >= PInvoke.HC_ACTION)
                {
                    IntPtr hWnd = PInvoke.GetForegroundWindow();
                    if (hWnd == ms_vmkForm.StreamingHWnd || hWnd == ms_vmkForm.Handle)
                    {
                        // The first field of the low-level keyboard structure is the virtual-key
                        // code, which is read as an int and narrowed to 16 bits.
                        UInt16 hiCode = (UInt16)Marshal.ReadInt32(lParam);
                        UInt16 hiMod = HIDKeyMap.ConvertVk2HidMod(hiCode);
                        // A modifier key is sent only through the mask, with key code 0. Any other
                        // key is mapped to its HID code.
                        if (hiMod > 0)
                        {
                            hiCode = 0;
                        }
                        else
                        {
                            hiCode = HIDKeyMap.ConvertVk2HidCode(hiCode);
                        }

                        if (wParam == (IntPtr)PInvoke.Messages.WM_KEYDOWN || wParam == (IntPtr)PInvoke.Messages.WM_SYSKEYDOWN)
                        {
                            // Key down sets the key's modifier bits and key up clears them, so the
                            // mask tracks every held modifier. For example, with 0x03 held,
                            // releasing the key for 0x02 leaves 0x01.
                            m_hidMod |= hiMod;
                            m_vmkClient.SendKeyDown(hiCode, m_hidMod);
                        }
                        else if (wParam == (IntPtr)PInvoke.Messages.WM_KEYUP || wParam == (IntPtr)PInvoke.Messages.WM_SYSKEYUP)
                        {
                            m_hidMod &= (UInt16)~hiMod;
                            m_vmkClient.SendKeyUp(hiCode, m_hidMod);
                        }

                        DbgTrace.TraceLocal("KBHook, hiCode={0}, hidmod={1}, allHidMod={2}", hiCode, hiMod, m_hidMod);
                        
                        // For these two modifier values the callback returns a non-zero handle
                        // instead of calling the next hook. This keeps the key event from reaching
                        // later hooks and the focused window.
                        if (hiMod == 8 || hiMod == 128)
                        {
                            return hWnd;
                        }
                    }
                    else
                    {
                        // Another window has focus, so the modifier mask is dropped and no held
                        // modifiers carry over when input resumes.
                        m_hidMod = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception in KBHookCallback, err={0}", ex.Message);
            }
            return PInvoke.CallNextHookEx(ms_hookIDKB, nCode, wParam, lParam);
        }
    }
}
