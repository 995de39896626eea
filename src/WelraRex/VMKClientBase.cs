/*
 * Abstract base for clients that send mouse and HID keyboard events to the remote side; subclasses
 * implement the Send methods. It owns a repeating 500 ms timer created in Initialize, which
 * subclasses start through LBPressTimerStart and handle by overriding OnLBPressTimer_Elapsed.
 * MKHook stops the timer through LBPressTimerStop.
 */
using System;
using Crestron.Net.Utils;
using Crestron.Net.Utils.SystemInput;





namespace WelraRex
{
    public abstract class VMKClientBase
    {
        protected MainForm m_mainForm;

        protected int m_CurrentX = -1;
        protected int m_CurrentY = -1;
        protected System.Timers.Timer m_LBPressTimer;

        protected VMKClientBase()
        {
        }

        /// <summary>
        /// Stops, closes and drops the timer, ignoring any exception.
        /// </summary>
        public virtual void Dispose()
        {
            try
            {
                if (m_LBPressTimer != null)
                {
                    m_LBPressTimer.Stop();
                    m_LBPressTimer.Close();
                    m_LBPressTimer = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The base setup only builds the timer and leaves the port and URL to overrides.
        /// LBPressTimerStart and LBPressTimerStop need this to have run, since the timer is null
        /// before it.
        /// </summary>
        public virtual void Initialize(int iPort, string strUrl)
        {
            try
            {
                m_LBPressTimer = new System.Timers.Timer(500);
                // AutoReset makes the handler fire every 500 ms until the timer is stopped.
                m_LBPressTimer.AutoReset = true;
                m_LBPressTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnLBPressTimer_Elapsed);
            }
            catch (Exception)
            {
            }
        }

        public abstract void SendMouseMove(int x, int y, bool bAbsolute);
        public abstract void SendLBtnPress(int x, int y, bool bAbsolute);
        public abstract void SendLBtnRelease(int x, int y, bool bAbsolute);
        public abstract void SendRBtnPress(int x, int y, bool bAbsolute);
        public abstract void SendRBtnRelease(int x, int y, bool bAbsolute);
        public abstract void SendKeyDown(UInt16 hidKey, UInt16 hidMod);
        public abstract void SendKeyUp(UInt16 hidKey, UInt16 hidMod);


        /// <summary>
        /// Scales area-relative coordinates to the range 0 to ms_iNormalizeFactor using the
        /// touch-area size of m_mainForm, which subclasses must set. Multiplying before the integer
        /// division keeps precision, so x of 400 on an 800-wide area becomes half the factor.
        /// Relative coordinates pass through unchanged.
        /// </summary>
        protected void NormalizeCoordinates(ref int x, ref int y, bool bAbsolute)
        {
            if (bAbsolute)
            {
                x = x * HIDMgr.ms_iNormalizeFactor / m_mainForm.TouchWidth;
                y = y * HIDMgr.ms_iNormalizeFactor / m_mainForm.TouchHeight;
            }
        }

        public void LBPressTimerStop()
        {
            m_LBPressTimer.Stop();
        }

        protected void LBPressTimerStart()
        {
            m_LBPressTimer.Start();
        }

        protected virtual void OnLBPressTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
        }

        public virtual void ConvertWinKeycodeToHidKeyCode(ref UInt16 kcode, ref UInt16 kmod)
        {
            HIDKeyMap.ConvertWKeycodeToHidKeyCode(ref kcode, ref kmod);
        }

    }
}
