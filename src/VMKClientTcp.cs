/*
 * Runs a TCP control session that authenticates, negotiates features and then hands the streaming
 * client a token, port and protocol, while also forwarding mouse and keyboard input over the same
 * socket. Initialize builds the socket, attaches the parser event handlers and starts connecting.
 * Each server reply then triggers the next request in a fixed chain: authenticate, then
 * capability, then optional languages, then remote displays, then optional remote commands, and
 * finally the streaming launch. Connection failures fall back to auto-discovery lookups of the
 * host name before giving up, and disconnects or errors close both clients on the main form.
 */
using System;
using Crestron.Net.Socket;
using Crestron.Net.Utils;
using System.Windows.Forms;
using System.Timers;
using System.Drawing;

namespace WelraRex
{
    public  class VMKClientTcp : VMKClientBase
    {
        /// <summary>
        /// Null before InitializeTcpClient and after DisposeTcpHidClient. The Send methods and the
        /// response handlers dereference it, so they assume a live client.
        /// </summary>
        private CnTcpHidClientSocket m_tcpHidClient;
        MKHook m_mkHook = null;

        /// <summary>
        /// Returns null when the client was never initialized or has been disposed.
        /// </summary>
        internal CnTcpHidClientSocket TcpHidClient { get { return m_tcpHidClient; } }


        /// <summary>
        /// Selects which of the two socket constructors InitializeTcpClient uses.
        /// </summary>
        bool m_secureMode = true;
        /// <summary>
        /// Token, streaming port and protocol are captured from a successful authentication
        /// response. They are passed unchanged to LaunchStreamingClient once negotiation ends.
        /// </summary>
        string m_strToken = "";
        int m_iStreamingPort = 0;
        NetworkProtocol m_protocol = NetworkProtocol.HID;

        /// <summary>
        /// Tracks connection attempts for the auto-discovery fallback in OnSocketEvent. Reset to 1
        /// by every InitializeTcpClient.
        /// </summary>
        private int m_iAutodiscoveryCount = 1;

        internal NetworkProtocol Protocol { get { return m_protocol; } }
        public VMKClientTcp(MainForm mainForm)
        {
            m_mainForm = mainForm;
        }

        public override void Initialize(int iPort, string strUrl)
        {
            base.Initialize(iPort, strUrl);

            InitializeTcpClient(iPort, strUrl);
        }
        public override void Dispose()
        {
            DisposeTcpHidClient();
            base.Dispose();
        }

        /// <summary>
        /// Nulls the field so repeated calls do nothing, and swallows errors from the socket's
        /// Dispose. Besides Dispose, it is called on rejected credentials and when host-name
        /// retries run out.
        /// </summary>
        internal void DisposeTcpHidClient()
        {
            try
            {
                if (m_tcpHidClient != null)
                {
                    m_tcpHidClient.Dispose();
                    m_tcpHidClient = null;
                }
            }
            catch(Exception )
            { }
        }

        private void InitializeTcpClient(int iPort, string strUrl)
        {
            try
            {

                DbgTrace.TraceAlways("Start tcp hid client, url={0}, port={1}", strUrl, iPort);
                m_iAutodiscoveryCount = 1;
                // Cleared at the start of each session so a discovered address from an earlier
                // session does not carry over into this one.
                m_mainForm.AutoDiscoveryService.AutoDiscoveredIp = null;


                if (m_secureMode)
                {
                    m_tcpHidClient = new CnTcpHidClientSocket(true);
                }
                else
                {
                    m_tcpHidClient = new CnTcpHidClientSocket();
                }
                // Handlers are attached before Initialize, so they are in place when the
                // connection attempt starts.
                m_tcpHidClient.SocketEvent += OnSocketEvent;
                m_tcpHidClient.Parser.AuthenticationResponse += OnAuthenticationResponse;
                m_tcpHidClient.Parser.CapabilityResponse += OnCapabilityResponse;
                m_tcpHidClient.Parser.RemoteDisplaysResponse += OnRemoteDisplaysResponse;
                m_tcpHidClient.Parser.RemoteCmdsResponse += OnRemoteCmdsResponse;
                m_tcpHidClient.Parser.RemoteCmdFeedback += OnRemoteCmdFeedback;
                m_tcpHidClient.Parser.LauguagessResponse += OnLanguagesResponse;
                m_tcpHidClient.Parser.MonitorStatusResponse += OnMonitorStatusResponse;
                m_tcpHidClient.Parser.SessionStatusResponse += OnSessionStatusResponse;

                m_tcpHidClient.Initialize(strUrl, iPort);
            }
            catch (Exception ex)
            {
                // Errors are only logged, and Initialize returns normally to its caller.
                DbgTrace.TraceError("Exception TestClientVMKTcp, err={0}", ex.Message);
            }
        }
        /// <summary>
        /// Monitor and session status notifications are only traced; they do not affect the
        /// negotiation chain.
        /// </summary>
        private void OnMonitorStatusResponse(object sender, MonitorStatusResponseEventArgs args)
        {
            try
            {
                DbgTrace.TraceAlways("Received Monitor Status response, Current status = {0}", args.Status);
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception in OnMonitorStatusResponse, err={0}", ex.Message);
            }
        }
        private void OnSessionStatusResponse(object sender, SessionStatusResponseEventArgs args)
        {
            try
            {
                DbgTrace.TraceAlways("Received Session Status response, Current status = {0}", args.Status);
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception in SessionStatusResponseEventArgs, err={0}", ex.Message);
            }
        }
        private void OnSocketEvent(object sender, SocketEventArgs args)
        {
            try
            {
                DbgTrace.TraceAlways("VMKClientTcp::OnSocketEvent = {0}", args.SocketEventType);

                // On connect, the selected device's credentials are sent first. The device is then
                // added to the device list, and its alias is added to the combo together with
                // whatever error text AddDevice returned.
                if (args.SocketEventType == SocketEventType.Connect)
                {
                    m_tcpHidClient.SendAuthenticateRequest(m_mainForm.DeviceList.SelDevice.User, m_mainForm.DeviceList.SelDevice.Password);
                    DbgTrace.TraceAlways("Sent authentication requestion");

                    string strErrMsg = m_mainForm.DeviceList.AddDevice(m_mainForm.DeviceList.SelDevice);
                    m_mainForm.AddEntryToAliasCombo(m_mainForm.DeviceList.SelDevice.AliasName, strErrMsg);
                }
                // This is a separate if, so a ConnectionFailed event never reaches the
                // Disconnect/Error branch below.
                if (args.SocketEventType == SocketEventType.ConnectionFailed)
                {
                    // Trace of the counter: the first failure (count 1) shows the retry message,
                    // moves to 2 and starts a lookup. The second failure (2) matches neither
                    // branch, moves to 3 and looks up again. The third failure (3) disposes the
                    // client, shows the invalid host name message and restores the connection
                    // controls.
                    if (m_iAutodiscoveryCount == 1)
                    {
                        m_mainForm.ShowStatusMessage(true, VMKClientDef.Msg_RetryHostname, ContentAlignment.MiddleCenter, true, true);
                    }
                    else if (m_iAutodiscoveryCount>2)
                    {
                        DisposeTcpHidClient();
                        m_mainForm.ShowStatusMessage(true, VMKClientDef.Msg_InvalidHostname, ContentAlignment.BottomCenter, false, true);
                        m_mainForm.ShowConnectionControls(true);
                        return;
                    }
                    m_iAutodiscoveryCount++;
                    // CustParam is cast to String, so this path relies on the event carrying the
                    // host name there. Any other type throws and is logged by the catch below.
                    m_mainForm.AutoDiscoveryService.ResolveHostNameByAutoDiscovery((String)args.CustParam);
                }
                else if ((args.SocketEventType == SocketEventType.Disconnect) || (args.SocketEventType == SocketEventType.Error))
                {

                    // A dropped or failed session closes both the streaming client and the MK
                    // client through the main form, then shows the connecting message.
                    m_mainForm.CloseStreamingClient();
                    m_mainForm.CloseMKClient();
                    m_mainForm.ShowStatusMessage(true, VMKClientDef.Msg_Connecting, ContentAlignment.MiddleCenter, true, false);
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception in VMKClientTcp::OnSocketEvent, err={0}", ex.Message);
            }

        }
        private void OnAuthenticationResponse(object sender, AuthenticateResponseEventArgs args)
        {
            try
            {
                DbgTrace.TraceAlways("Received auth response token = {0}, port={1}, protocol={2}", args.Token, args.Port, args.Protocol);

                // An empty token or a zero port is treated as rejected credentials. The socket is
                // disposed and the connection controls come back, which ends the chain.
                if (String.IsNullOrEmpty(args.Token) || (args.Port == 0))
                {
                    DisposeTcpHidClient();
                    m_mainForm.ShowStatusMessage(true, VMKClientDef.Msg_InvalidCredential, ContentAlignment.BottomCenter, false, true);
                    m_mainForm.ShowConnectionControls(true);
                }
                else
                {
                    m_strToken = args.Token;
                    m_iStreamingPort = args.Port;
                    m_protocol = args.Protocol;

                    // Sends the main form's Version; the reply continues in OnCapabilityResponse.
                    m_tcpHidClient.SendCapabilityRequest(m_mainForm.Version);
                    DbgTrace.TraceAlways("Send Capability Request, ver={0}", m_mainForm.Version);
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception in OnAuthenticationResponse, err={0}", ex.Message);
            }
        }

        private void OnCapabilityResponse(object sender, CapabilityResponseEventArgs args)
        {
            try
            {
                DbgTrace.TraceAlways("Received Capability Response, serverVer = {0}, cap={1}", args.Version, args.Capability);
                m_mainForm.SetProductName(args.ProductName);
                m_mainForm.ServerVersion = args.Version;
                m_mainForm.Capability = args.Capability;

                // The bit with value 4 in Capability decides whether the languages round-trip
                // happens. For example, Capability 6 has it set and requests languages, while
                // Capability 2 goes straight to the remote displays request.
                UInt64 languageMask = 4;
                if ((m_mainForm.Capability & languageMask) != 0)
                {
                    m_tcpHidClient.SendLanguagesRequest(m_mainForm.Language);
                    DbgTrace.TraceAlways("Sent languages request");
                }
                else
                {
                    m_tcpHidClient.SendRemoteDisplaysRequest(m_mainForm.RemoteDPDeviceName);
                    DbgTrace.TraceAlways("Sent remote displays request");
                }

            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception in OnCapabilityResponse, err={0}", ex.Message);
            }
        }
        private void OnLanguagesResponse(object sender, LanguagesResponseEventArgs args)
        {
            try
            {
                DbgTrace.TraceAlways("Received languages response, Current lang = {0}, language counts={1}", args.CurLanguage,
                                            (args.LanguageList == null)?0:args.LanguageList.Count);
                // Both paths out of OnCapabilityResponse reach the same remote displays request;
                // here it follows storing the language list.
                m_mainForm.SetLanguageList(args.LanguageList);

                m_tcpHidClient.SendRemoteDisplaysRequest(m_mainForm.RemoteDPDeviceName);
                DbgTrace.TraceAlways("Sent remote displays request");
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception in OnLanguagesResponse, err={0}", ex.Message);
            }
        }
        private void OnRemoteDisplaysResponse(object sender, RemoteDisplaysResponseEventArgs args)
        {
            try
            {
                DbgTrace.TraceAlways("Received remote displays response, primary display = {0}, display counts={1}", args.RemoteDPDeviceName,
                                            (args.DisplayOutputList == null) ? 0 : args.DisplayOutputList.Count);
                m_mainForm.SetDisplayOutputList(args.DisplayOutputList);
                m_mainForm.SetRemoteDPDevice(args.RemoteDPDeviceName);

                // The bit with value 2 chooses between one more remote-commands round-trip and
                // launching streaming now. With Capability 6 the commands are requested; with
                // Capability 4 streaming starts immediately.
                UInt64 remoteCmdMask = 2;
                if ((m_mainForm.Capability & remoteCmdMask) != 0)
                {
                    m_tcpHidClient.SendRemoteCmdsRequest();
                    DbgTrace.TraceAlways("Sent remote cmds request");
                }
                else
                {
                    // Launches with the token, port and protocol stored at authentication.
                    m_mainForm.LaunchStreamingClient(m_strToken, m_iStreamingPort, m_protocol);
                }

            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception in OnRemoteDisplaysResponse, err={0}", ex.Message);
            }
        }
        private void OnRemoteCmdsResponse(object sender, RemoteCmdsResponseEventArgs args)
        {
            try
            {
                DbgTrace.TraceAlways("Received Remote Cmds Response, count={0}", (args.CmdList != null) ? args.CmdList.Count : 0);
                m_mainForm.SetCmdsList(args.CmdList);
                // Final step of the chain when remote commands are supported: the command list is
                // stored before streaming starts.
                m_mainForm.LaunchStreamingClient(m_strToken, m_iStreamingPort, m_protocol);
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception in OnRemoteCmdsResponse, err={0}", ex.Message);
            }
        }
        private void OnRemoteCmdFeedback(object sender, RemoteCmdFeedbackEventArgs args)
        {
            try
            {
                DbgTrace.TraceAlways("Received Remote Cmd feedback ={0}", args.CmdFeedback);
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception in OnRemoteCmdFeedback, err={0}", ex.Message);
            }
        }

        /// <summary>
        /// Same pointer flow as the UDP client: the base class normalizes the coordinates, and the
        /// normalized values are kept for the left-button repeat timer.
        /// </summary>
        public override void SendMouseMove(int x, int y, bool bAbsolute)
        {
            NormalizeCoordinates(ref x, ref y, bAbsolute);
            m_CurrentY = y;
            m_CurrentX = x;

            m_tcpHidClient.SendMouseMove(x, y, bAbsolute);
        }
        public override void SendLBtnPress(int x, int y, bool bAbsolute)
        {
            NormalizeCoordinates(ref x, ref y, bAbsolute);
            m_CurrentY = y;
            m_CurrentX = x;

            m_tcpHidClient.SendLBtnPress(x, y, bAbsolute);
            // The press keeps repeating through OnLBPressTimer_Elapsed until SendLBtnRelease stops
            // the timer.
            LBPressTimerStart();
        }
        public override void SendLBtnRelease(int x, int y, bool bAbsolute)
        {
            // The timer is stopped before the release is sent, so the press stops repeating.
            LBPressTimerStop();
            NormalizeCoordinates(ref x, ref y, bAbsolute);
            m_tcpHidClient.SendLBtnRelease(x, y, bAbsolute);
        }
        public override void SendRBtnPress(int x, int y, bool bAbsolute)
        {
            NormalizeCoordinates(ref x, ref y, bAbsolute);
            m_tcpHidClient.SendRBtnPress(x, y, bAbsolute);
        }
        public override void SendRBtnRelease(int x, int y, bool bAbsolute)
        {
            NormalizeCoordinates(ref x, ref y, bAbsolute);
            m_tcpHidClient.SendRBtnRelease(x, y, bAbsolute);
        }
        public override void SendKeyDown(UInt16 hidKey, UInt16 hidMod)
        {
            m_tcpHidClient.SendKeyDown(hidKey, hidMod);
        }
        public override void SendKeyUp(UInt16 hidKey, UInt16 hidMod)
        {
            m_tcpHidClient.SendKeyUp(hidKey, hidMod);
        }

        protected override void OnLBPressTimer_Elapsed(System.Object source, ElapsedEventArgs e)
        {
            // Repeats as absolute at the last normalized position stored by SendMouseMove or
            // SendLBtnPress.
            m_tcpHidClient.SendLBtnPress(m_CurrentX, m_CurrentY, true);
        }
  }
}
