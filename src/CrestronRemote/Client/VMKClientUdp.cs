/*
 * Forwards mouse and keyboard input through a UDP socket client. At Initialize it picks the target
 * address: the main form's auto-discovered IP when the discovery service holds one, otherwise the
 * URL passed in. Pointer calls normalize coordinates through the base class before sending. A
 * left-button press also starts a base-class timer whose ticks resend the press at the last stored
 * position until the release stops it. Dispose releases the socket before the base class.
 */
using System;
using System.Windows.Forms;
using System.Timers;
using Crestron.Net.Socket;
using Crestron.Net.Utils;

namespace WelraRex
{
    public  class VMKClientUdp : VMKClientBase
    {
        /// <summary>
        /// Null until Initialize runs and again after DisposeVMKClient. Every Send method
        /// dereferences it, so input can only be sent between those two points.
        /// </summary>
        CnUdpCipClientSocket m_udpVMKClient;
        
        public override void Dispose()
        {
            DisposeVMKClient();
            base.Dispose();
        }
        public void DisposeVMKClient()
        {
            // Setting the field to null after Dispose turns a second call into a no-op. Any
            // exception from the socket's Dispose is swallowed, so the caller's base.Dispose still
            // runs.
            try
            {
                if (m_udpVMKClient!= null)
                {
                    m_udpVMKClient.Dispose();
                    m_udpVMKClient = null;
                }
            }
            catch (Exception )
            { }
        }
        public VMKClientUdp(MainForm mainForm) 
        {
            m_mainForm = mainForm;
        }
        
        public override void Initialize(int iPort, string strUrl)
        {
            base.Initialize(iPort, strUrl);
            try
            {
                m_udpVMKClient = new CnUdpCipClientSocket();
                
                // Whatever discovered value is set at this moment takes precedence over strUrl;
                // the port is used either way.
                if (m_mainForm.AutoDiscoveryService.AutoDiscoveredIp != null)
                {
                    m_udpVMKClient.Initialize(m_mainForm.AutoDiscoveryService.AutoDiscoveredIp, iPort);
                }
                else
                {
                    m_udpVMKClient.Initialize(strUrl, iPort);
                }
            }
            catch(Exception ex)
            {
                DbgTrace.TraceError("Exception in VMKClientUdp::Initialize, err={0}", ex.Message);
                // Failures here are logged and then rethrown to the caller. The TCP client only
                // logs them.
                throw;
            }
        }
        
        public override void SendMouseMove(int x, int y, bool bAbsolute)
        {
            NormalizeCoordinates(ref x, ref y, bAbsolute);
            // Stored after normalization so that the left-button repeat timer resends the same
            // coordinates that were last sent.
            m_CurrentY = y;
            m_CurrentX = x;

            m_udpVMKClient.SendMouseMove(x, y, bAbsolute);
        }
        public override void SendLBtnPress(int x, int y, bool bAbsolute)
        {
            NormalizeCoordinates(ref x, ref y, bAbsolute);
            m_CurrentY = y;
            m_CurrentX = x;

            m_udpVMKClient.SendLBtnPress(x, y, bAbsolute);
            LBPressTimerStart();
        }
        public override void SendLBtnRelease(int x, int y, bool bAbsolute)
        {
            LBPressTimerStop();
            NormalizeCoordinates(ref x, ref y, bAbsolute);
            m_udpVMKClient.SendLBtnRelease(x, y, bAbsolute);
        }
        public override void SendRBtnPress(int x, int y, bool bAbsolute)
        {
            NormalizeCoordinates(ref x, ref y, bAbsolute);
            m_udpVMKClient.SendRBtnPress(x, y, bAbsolute);
        }
        public override void SendRBtnRelease(int x, int y, bool bAbsolute)
        {
            NormalizeCoordinates(ref x, ref y, bAbsolute);
            m_udpVMKClient.SendRBtnRelease(x, y, bAbsolute);
        }

        protected override void OnLBPressTimer_Elapsed(System.Object source, ElapsedEventArgs e)
        {
            // Repeats are always sent as absolute, using the coordinates last stored by
            // SendMouseMove or SendLBtnPress. The right-button calls do not update them.
            m_udpVMKClient.SendLBtnPress(m_CurrentX, m_CurrentY, true);
        }
        public override void SendKeyDown(UInt16 hidKey, UInt16 hidMod)
        {
            m_udpVMKClient.SendKeyDown(hidKey, hidMod);
        }
        public override void SendKeyUp(UInt16 hidKey, UInt16 hidMod)
        {
            m_udpVMKClient.SendKeyUp(hidKey, hidMod);
        }
    }
}
