/*
 * Main window of a remote-control client. It collects a target's alias, address, port and
 * credentials, starts the TCP client, and when LaunchStreamingClient is called it runs a separate
 * streaming process, reparents that process's window into its own client area and starts MKHook
 * with either the TCP or the UDP client. Methods without a Do prefix marshal through
 * Control.Invoke to their Do counterparts, so they can be called from any thread. Lists and the
 * Capability mask set from outside are turned into top-level menus by DoUpdateMenu. Disconnect
 * tears everything down, and ResetMenu leaves only Help. A background upgrade check ends in a tray
 * balloon.
 */
namespace WelraRex
{
    using Crestron.Net.Socket;
    using Crestron.Net.Utils;
    using Crestron.Net.Utils.Win32;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows.Forms;

    public class MainForm : Form
    {
        private Label RLIPAddressLabel;
        private TextBox Port;
        private TextBox UserID;
        private Label UserLabel;
        private Label PwdLabel;
        private Button ConnectBtn;
        private Label Message;
        private MaskedTextBox Password;
        private Label UserHintLabel;
        private ProgressBar ConnectProgressBar;
        private Button Cancel;
        private Label Title_Crestron;
        private Label Title_Remote;
        private Label Title_Connection;
        private Label CopyRight;
        private Label TrademarkLabel;
        private MainMenu mainMenu1;
        private Button ClearHistory;
        private Label PortLabel;
        private ComboBox AliasCombo;
        private Label AliasLabel;
        private TextBox IPAddr;
        private string m_strVersion = "";
        private string m_strLanguage = "en-US";
        private int m_iDefaultClientAreaW = VMKClientDef.ClientAreaWidth;
        private int m_iDefaultClientAreaH = VMKClientDef.ClientAreaHeight;
        /// <summary>
        /// Handle of the streaming process's top-level window once EnumWindowsCallback finds it.
        /// IntPtr.Zero means no window is embedded, and MaximizedView and NormalView then skip
        /// resizing.
        /// </summary>
        private IntPtr m_hWndStreaming = IntPtr.Zero;
        private DisplayDeviceInfo m_selectedDeviceInfo;
        /// <summary>
        /// Bit mask read by the menu builders: bit 1 enables Display, bit 2 Command and bit 4
        /// Language, and each menu also needs a non-empty list.
        /// </summary>
        private ulong m_iCapability;
        /// <summary>
        /// Touch rectangle in client pixels. ScaleForm resets it to the whole client area,
        /// DoSetRemoteDPDevice copies the client size when the form is not in Normal state, and
        /// WndProc replaces it from the custom rectangle message.
        /// </summary>
        private int m_iTouchAreaLeft;
        private int m_iTouchAreaTop;
        private int m_iTouchAreaW;
        private int m_iTouchAreaH;
        private Color custColor = System.Drawing.Color.FromArgb(0xfa, 0, 0);
        private Color titleRemoteColor = System.Drawing.Color.FromArgb(0, 0x99, 0xff);
        private VMKClientTcp m_vmkClientTcp;
        private VMKClientUdp m_vmkClientUdp;
        private AutoDiscoveryService m_autodiscoveryService;
        /// <summary>
        /// Caption captured in the constructor, so DoSetProductName can rebuild 'caption - product'
        /// without stacking product names.
        /// </summary>
        private string m_strGenericTitle = "";
        private string m_strServerVersion = "";
        private string m_strConnectedProductName = "";
        private string m_strRemoteDPDeviceName = "";
        /// <summary>
        /// Streaming child process. Non-null means one is starting or running, which keeps
        /// DoLaunchStreamingClient from starting a second one. It is cleared by the Exited handler,
        /// by DoCloseStreamingClient, or after a failed start.
        /// </summary>
        private Process m_streamingProc;
        private ContextMenu m_popupMenu;
        private AboutForm m_aboutForm;
        internal List<Size> displayViewOptionsList = new List<Size>();
        private DeviceList m_deviceList;
        private UpgradeManager upgradeManager;
        private FormWindowState _lastWindowState;
        private System.Timers.Timer m_UpgradeUserMessageTimer;
        /// <summary>
        /// Display entries parsed by SetDisplayOutputList. AddDisplayMenu shows their aliases,
        /// OnDisplay looks entries up by alias, and DoSetRemoteDPDevice looks them up by device
        /// name.
        /// </summary>
        private List<DisplayDeviceInfo> m_dpList;
        private List<string> m_langList;
        private List<string> m_cmdList;
        private int selectedScreenOption;
        private MenuItem m_helpMenu;
        private MenuItem m_cmdMenu;
        private MenuItem m_dpMenu;
        private MenuItem m_langMenu;
        private MenuItem m_connMenu;
        /// <summary>
        /// Set by InitUpgrade. The upgrade timer and UpgradeReady check it for null before showing
        /// the notification.
        /// </summary>
        public UpdateDelegate updateSoftwareDelegate;
        /// <summary>
        /// Fixed English strings for the upgrade balloon and the confirmation dialog, filled by
        /// SetupLanguageTranslator. Dictionary.Add throws on a repeated key, so the table can be
        /// filled only once.
        /// </summary>
        private Dictionary<string, string> LanguageTranslatorDictionary = new Dictionary<string, string>();
        private NotifyIcon UpgradeNotifyIcon;
        private IContainer components;

        /// <summary>
        /// Builds the controls and makes Enter trigger Connect. It captures the base caption before
        /// any product name is appended, sizes the client area to the default and fixes the border
        /// so the window cannot be resized by dragging. The three lists are created here so the
        /// menu builders and Set*List methods never see null. Logging writes to a 'Default' file
        /// until Connect_Click switches to a per-alias file.
        /// </summary>
        public MainForm()
        {
            this.InitializeComponent();
            base.AcceptButton = this.ConnectBtn;
            this.m_strGenericTitle = this.Text;
            base.ClientSize = new System.Drawing.Size(this.m_iDefaultClientAreaW, this.m_iDefaultClientAreaH);
            base.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.m_dpList = new List<DisplayDeviceInfo>();
            this.m_langList = new List<string>();
            this.m_cmdList = new List<string>();
            this.SetLogFilePath("Default");
            this.InitMenu();
        }

        /// <summary>
        /// Rebuilds the Command menu from m_cmdList only when the list is non-empty and Capability
        /// bit 2 is set. Otherwise it returns without advancing iIndex and without removing a menu
        /// added earlier. The MenuItem object is reused: it is added to the bar once, and later
        /// calls only move it. iIndex is shared by ref across the Add*Menu calls in DoUpdateMenu,
        /// so each shown menu takes the next slot.
        /// </summary>
        private void AddCmdMenu(ref int iIndex)
        {
            try
            {
                if ((this.m_cmdList == null) || (this.m_cmdList.Count <= 0))
                {
                    return;
                }
                ulong remoteCmdMask = 2;
                if ((this.Capability & remoteCmdMask) == 0)
                {
                    return;
                }
                // Clearing first keeps repeated DoUpdateMenu calls from duplicating entries. Each
                // item's text is exactly what OnCmd sends.
                this.m_cmdMenu.MenuItems.Clear();
                foreach (string str in this.m_cmdList)
                {
                    this.m_cmdMenu.MenuItems.Add(str, new EventHandler(this.OnCmd));
                }
                // Index is set in both branches, so a menu already on the bar moves to its new
                // slot when a menu before it appears.
                if (!this.mainMenu1.MenuItems.Contains(this.m_cmdMenu))
                {
                    this.m_cmdMenu.Index = iIndex++;
                    this.mainMenu1.MenuItems.Add(this.m_cmdMenu);
                }
                else
                {
                    this.m_cmdMenu.Index = iIndex++;
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in AddCmdMenu, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Always shown once DoUpdateMenu runs. It holds a single Disconnect item wired to
        /// OnDisconnect and takes the next iIndex slot.
        /// </summary>
        private void AddConnectionMenu(ref int iIndex)
        {
            try
            {
                this.m_connMenu.MenuItems.Clear();
                this.m_connMenu.MenuItems.Add("Disconnect", new EventHandler(this.OnDisconnect));
                if (!this.mainMenu1.MenuItems.Contains(this.m_connMenu))
                {
                    this.m_connMenu.Index = iIndex++;
                    this.mainMenu1.MenuItems.Add(this.m_connMenu);
                }
                else
                {
                    this.m_connMenu.Index = iIndex++;
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in AddConnectionMenu, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Same pattern as AddCmdMenu, gated by a non-empty m_dpList and Capability bit 1. Example:
        /// Capability 5 with all lists filled skips Command and places Display at 0, Language at 1,
        /// Connection at 2 and Help at 3.
        /// </summary>
        private void AddDisplayMenu(ref int iIndex)
        {
            try
            {
                if ((this.m_dpList == null) || (this.m_dpList.Count <= 0))
                {
                    return;
                }
                ulong displayMask = 1;
                if ((this.Capability & displayMask) == 0)
                {
                    return;
                }
                this.m_dpMenu.MenuItems.Clear();
                foreach (DisplayDeviceInfo info in this.m_dpList)
                {
                    // Items show DeviceNameAlias. OnDisplay maps the clicked text back to the
                    // DeviceName.
                    this.m_dpMenu.MenuItems.Add(info.DeviceNameAlias, new EventHandler(this.OnDisplay));
                }
                if (!this.mainMenu1.MenuItems.Contains(this.m_dpMenu))
                {
                    this.m_dpMenu.Index = iIndex++;
                    this.mainMenu1.MenuItems.Add(this.m_dpMenu);
                }
                else
                {
                    this.m_dpMenu.Index = iIndex++;
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in AddDisplayMenu, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Runs DoAddEntryToAliasCombo on the UI thread and blocks until it finishes. It has no
        /// catch, so an Invoke failure reaches the caller.
        /// </summary>
        internal void AddEntryToAliasCombo(string strAlias, string strPrevAlias)
        {
            base.Invoke(new Action<string, string>(this.DoAddEntryToAliasCombo), strAlias, strPrevAlias);
        }

        /// <summary>
        /// Help holds only About. InitMenu and ResetMenu also build it, so it is always on the bar,
        /// at index 0 when nothing precedes it.
        /// </summary>
        private void AddHelpMenu(ref int iIndex)
        {
            try
            {
                this.m_helpMenu.MenuItems.Clear();
                this.m_helpMenu.MenuItems.Add("About", new EventHandler(this.OnAbout));
                if (!this.mainMenu1.MenuItems.Contains(this.m_helpMenu))
                {
                    this.m_helpMenu.Index = iIndex++;
                    this.mainMenu1.MenuItems.Add(this.m_helpMenu);
                }
                else
                {
                    this.m_helpMenu.Index = iIndex++;
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in AddHelpMenu, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Gated by a non-empty m_langList and Capability bit 4. Item text is the language string
        /// that OnLanguage stores and sends.
        /// </summary>
        private void AddLangMenu(ref int iIndex)
        {
            try
            {
                if ((this.m_langList == null) || (this.m_langList.Count <= 0))
                {
                    return;
                }
                ulong languageMask = 4;
                if ((this.Capability & languageMask) == 0)
                {
                    return;
                }
                this.m_langMenu.MenuItems.Clear();
                foreach (string str in this.m_langList)
                {
                    this.m_langMenu.MenuItems.Add(str, new EventHandler(this.OnLanguage));
                }
                if (!this.mainMenu1.MenuItems.Contains(this.m_langMenu))
                {
                    this.m_langMenu.Index = iIndex++;
                    this.mainMenu1.MenuItems.Add(this.m_langMenu);
                }
                else
                {
                    this.m_langMenu.Index = iIndex++;
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in AddLanguageMenu, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Walks all screens and keeps the bounds of one that is both wider and taller than the
        /// best so far; a screen that is wider but not taller is skipped. It adds no menu and
        /// leaves iIndex unchanged, so the order of the other menus is unaffected.
        /// </summary>
        private void AddOptionsMenu(ref int iIndex)
        {
            try
            {
                System.Drawing.Rectangle bounds = new System.Drawing.Rectangle(0, 0, 0, 0);
                foreach (Screen screen in Screen.AllScreens)
                {
                    if (bounds.Width < screen.Bounds.Width)
                    {
                        if (bounds.Height < screen.Bounds.Height)
                        {
                            bounds = new System.Drawing.Rectangle(screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in AddOptionsMenu, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Aborts a connection attempt or a session. It disposes both network clients and the input
        /// hook, hides the status area and shows the connection fields again, and OnDisconnect
        /// reuses it. If a client field is still null before OnLoaded has run, the first line
        /// throws, the remaining steps are skipped and only a log entry is written.
        /// </summary>
        private void Cancel_Click(object sender, EventArgs e)
        {
            try
            {
                this.m_vmkClientTcp.Dispose();
                this.m_vmkClientUdp.Dispose();
                MKHook.Dispose();
                this.ShowStatusMessage(false, null, System.Drawing.ContentAlignment.BottomCenter, false, false);
                this.ShowConnectionControls(true);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in Cancel_Click, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Runs DoCloseMKClient on the UI thread. Any exception, including Invoke failing after the
        /// window handle is gone, is only logged.
        /// </summary>
        internal void CloseMKClient()
        {
            try
            {
                base.Invoke(new MethodInvoker(this.DoCloseMKClient));
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in ShowConnectionControls, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Runs DoCloseStreamingClient on the UI thread and waits for it, which can take up to the
        /// 2.5 s wait loop. Dispose calls this too, so teardown failures are only logged.
        /// </summary>
        internal void CloseStreamingClient()
        {
            try
            {
                base.Invoke(new MethodInvoker(this.DoCloseStreamingClient));
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in ShowConnectionControls, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Clears the alias list, the address field and every stored device only after
        /// confirmation; any result except Cancel counts as yes. Port, user and password fields
        /// keep their values.
        /// </summary>
        private void ClearHistory_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to clear the connection history?", "Clear Connection History", MessageBoxButtons.OKCancel) != DialogResult.Cancel)
            {
                this.AliasCombo.Items.Clear();
                this.AliasCombo.Text = "";
                this.IPAddr.Text = "";
                this.m_deviceList.RemoveAllDevices();
            }
        }

        /// <summary>
        /// Validates the address, saves the form values as the selected device, switches to the
        /// connecting view and starts the TCP client. An empty alias falls back to the address, so
        /// that target is remembered and logged under its address.
        /// </summary>
        private void Connect_Click(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(this.IPAddr.Text))
                {
                    this.ShowConnectionControls(true);
                    this.ShowStatusMessage(true, VMKClientDef.Msg_InvalidIPAddress, System.Drawing.ContentAlignment.BottomCenter, false, true);
                }
                else
                {
                    if (string.IsNullOrEmpty(this.AliasCombo.Text))
                    {
                        this.AliasCombo.Text = this.IPAddr.Text;
                    }
                    // The log file is switched per alias before any connection work, so each
                    // target's session goes to its own file.
                    this.SetLogFilePath(this.AliasCombo.Text);
                    // Convert.ToInt32 throws on a non-numeric port. That happens before the
                    // controls are hidden, so the user stays on the connection view and only the
                    // log records the error.
                    this.m_deviceList.SetSelDeviceProps(this.AliasCombo.Text, this.IPAddr.Text, Convert.ToInt32(this.Port.Text), this.UserID.Text, this.Password.Text);
                    this.ShowConnectionControls(false);
                    // Called directly instead of through ShowStatusMessage because this handler
                    // already runs on the UI thread. Update then repaints so the connecting
                    // message and progress bar are visible before Initialize runs.
                    this.DoShowStatusMessage(true, VMKClientDef.Msg_Connecting, System.Drawing.ContentAlignment.MiddleCenter, true, false);
                    base.Update();
                    this.m_vmkClientTcp.Initialize(this.m_deviceList.SelDevice.Port, this.m_deviceList.SelDevice.Address);
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in Connect_Click, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Disposes any previous popup and shows a fresh one holding About at client coordinates x,
        /// y. OnAbout disposes it again after use.
        /// </summary>
        private void CreatePopupMenu(int x, int y)
        {
            if (this.m_popupMenu != null)
            {
                this.m_popupMenu.Dispose();
            }
            this.m_popupMenu = new ContextMenu();
            MenuItem item = new MenuItem("About", new EventHandler(this.OnAbout));
            this.m_popupMenu.MenuItems.Add(item);
            this.m_popupMenu.Show(this, new System.Drawing.Point(x, y));
        }

        /// <summary>
        /// One-shot 2000 ms timer: with AutoReset false, Elapsed fires once. A new timer is created
        /// on every call.
        /// </summary>
        private void CreateUserUpgradeTimer()
        {
            this.m_UpgradeUserMessageTimer = new System.Timers.Timer();
            this.m_UpgradeUserMessageTimer.Interval = 2000.0;
            this.m_UpgradeUserMessageTimer.AutoReset = false;
            this.m_UpgradeUserMessageTimer.Elapsed += new ElapsedEventHandler(this.m_UpgradeUserMessageTimer_Elapsed);
            this.m_UpgradeUserMessageTimer.Start();
        }

        /// <summary>
        /// Releases each owned component and nulls its field, so a repeated Dispose skips it. The
        /// hook and the streaming process are closed unconditionally. CloseStreamingClient goes
        /// through Invoke and runs before base.Dispose destroys the window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this.m_vmkClientTcp != null)
            {
                this.m_vmkClientTcp.Dispose();
                this.m_vmkClientTcp = null;
            }
            if (this.m_vmkClientUdp != null)
            {
                this.m_vmkClientUdp.Dispose();
                this.m_vmkClientUdp = null;
            }
            if (this.m_autodiscoveryService != null)
            {
                this.m_autodiscoveryService.Dispose();
                this.m_autodiscoveryService = null;
            }
            if (this.m_popupMenu != null)
            {
                this.m_popupMenu.Dispose();
                this.m_popupMenu = null;
            }
            if (this.m_aboutForm != null)
            {
                this.m_aboutForm.Dispose();
                this.m_aboutForm = null;
            }
            MKHook.Dispose();
            this.CloseStreamingClient();
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Keeps the combo in step with the device list. With no previous alias the new one is
        /// added and selected. With a different previous alias that item is replaced. When both are
        /// equal nothing changes. Items.Add does not check for duplicates, and selecting an item
        /// raises SelectedIndexChanged, which refreshes the fields through
        /// UpdateConnectionControls.
        /// </summary>
        private void DoAddEntryToAliasCombo(string strAlias, string strPrevAlias)
        {
            try
            {
                if (string.IsNullOrEmpty(strPrevAlias))
                {
                    this.AliasCombo.Items.Add(strAlias);
                    this.AliasCombo.SelectedItem = strAlias;
                }
                else if (strAlias != strPrevAlias)
                {
                    this.AliasCombo.Items.Remove(strPrevAlias);
                    this.AliasCombo.Items.Add(strAlias);
                    this.AliasCombo.SelectedItem = strAlias;
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in DoAddEntryToAliasCombo, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Calls DisposeVMKClient on the UDP client and disposes the hook. The TCP client and the
        /// streaming process are left alone.
        /// </summary>
        private void DoCloseMKClient()
        {
            try
            {
                this.m_vmkClientUdp.DisposeVMKClient();
                MKHook.Dispose();
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in DoCloseStreamingClient, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Closes the streaming child, first politely and then by force.
        /// </summary>
        private void DoCloseStreamingClient()
        {
            try
            {
                if (this.m_streamingProc != null)
                {
                    // WM_CLOSE is posted, not sent, so this thread goes on to wait instead of
                    // blocking inside the child's message handling.
                    PInvoke.PostMessage(this.m_hWndStreaming, PInvoke.Messages.WM_CLOSE, 0, 0);
                    // Waits up to 10 × 250 ms = 2.5 s for OnStreamingClientExited to clear
                    // m_streamingProc, and stops as soon as it does.
                    for (int i = 10; i > 0; i--)
                    {
                        if (this.m_streamingProc == null)
                        {
                            break;
                        }
                        Thread.Sleep(250);
                    }
                    // Copied to a local because the Exited handler can null the field at any
                    // moment. A process still running after the wait is killed, and both fields
                    // are reset so a new launch is allowed.
                    Process streamingProc = this.m_streamingProc;
                    if (streamingProc != null)
                    {
                        if (!streamingProc.HasExited)
                        {
                            streamingProc.Kill();
                        }
                        this.m_streamingProc = null;
                        this.m_hWndStreaming = IntPtr.Zero;
                    }
                    DbgTrace.TraceAlways("Closed Streaming client");
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in DoCloseStreamingClient, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Does nothing while a process is recorded. The peer is the auto-discovered address when
        /// there is one, otherwise the selected device's address. The arguments are passed in the
        /// order 'peer port token protocol loglevel', and the window starts hidden.
        /// </summary>
        private void DoLaunchStreamingClient(string strToken, int iPort, NetworkProtocol protocol)
        {
            if (this.m_streamingProc == null)
            {
                bool bStarted = false;
                try
                {
                    this.m_streamingProc = new Process();
                    this.m_streamingProc.StartInfo.FileName = VMKClientDef.Streaming_App_Exe;
                    this.m_streamingProc.StartInfo.WorkingDirectory = Application.StartupPath;
                    string strPeerAddress = string.Empty;
                    if (this.AutoDiscoveryService.AutoDiscoveredIp != null)
                    {
                        strPeerAddress = this.AutoDiscoveryService.AutoDiscoveredIp;
                    }
                    else
                    {
                        strPeerAddress = this.m_deviceList.SelDevice.Address;
                    }
                    this.m_streamingProc.StartInfo.Arguments = $"{strPeerAddress} {iPort} {strToken} {this.m_vmkClientTcp.Protocol.ToString()} {DbgTrace.LogLevel}";
                    this.m_streamingProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // EnableRaisingEvents is needed for Exited to fire. The handler then clears
                    // the process and window fields.
                    this.m_streamingProc.EnableRaisingEvents = true;
                    this.m_streamingProc.Exited += new EventHandler(this.OnStreamingClientExited);
                    bStarted = this.m_streamingProc.Start();
                    DbgTrace.TraceAlways("Start streaming client = {0}, peerIP={1}, iPort={2}, result={3}", this.m_streamingProc.StartInfo.FileName, this.m_deviceList.SelectedAddress, iPort, bStarted);
                    if (bStarted)
                    {
                        this.ShowStatusMessage(false, null, System.Drawing.ContentAlignment.BottomCenter, false, false);
                        this.m_hWndStreaming = IntPtr.Zero;
                        // Each pass sleeps 500 ms and enumerates top-level windows with the
                        // child's process id as lParam, up to 20 passes or about 10 s. The loop
                        // ends once EnumWindowsCallback sets m_hWndStreaming. If no window
                        // appears, the hook is still started, with nothing embedded.
                        int i = 0;
                        while ((this.m_hWndStreaming == IntPtr.Zero) && (i++ < 20))
                        {
                            Thread.Sleep(500);
                            PInvoke.EnumWindows(new PInvoke.EnumWindowsProc(this.EnumWindowsCallback), (IntPtr)this.m_streamingProc.Id);
                        }
                        DbgTrace.TraceAlways("Hook up MK to streaming windows");
                        VMKClientBase clientBase = this.m_vmkClientTcp;
                        // With the UDP flag set, the UDP client is initialized against the
                        // selected device's address and the hook sends through it. Otherwise the
                        // TCP client is used.
                        if ((protocol & NetworkProtocol.UDP) == NetworkProtocol.UDP)
                        {
                            this.m_vmkClientUdp.Initialize(0xa798, this.m_deviceList.SelDevice.Address);
                            clientBase = this.m_vmkClientUdp;
                        }
                        MKHook.StartHook(this, clientBase);
                    }
                }
                catch (Exception exception)
                {
                    DbgTrace.TraceError("Exception in StartWin32Wnd, err={0}", exception.Message);
                }
                // A failed or throwing start clears the field so the next call can try again. Once
                // Start has returned true, the process is kept even if a later step throws.
                if (!bStarted)
                {
                    this.m_streamingProc = null;
                }
            }
        }

        /// <summary>
        /// Builds the caption from m_strGenericTitle, so repeated calls replace the product part.
        /// Example: caption 'Title' and product 'ProdA' give 'Title - ProdA'.
        /// </summary>
        private void DoSetProductName(string strProductName)
        {
            try
            {
                this.Text = $"{this.m_strGenericTitle} - {strProductName}";
                this.m_strConnectedProductName = strProductName;
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in , err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Picks the first display whose DeviceName equals the argument and reshapes the default
        /// client area to its aspect ratio. In Normal state the form is rescaled at once. In other
        /// states the touch area just takes the current client size, and the new default applies at
        /// the next NormalView. An unknown name changes nothing.
        /// </summary>
        internal void DoSetRemoteDPDevice(string strDPDeviceName)
        {
            try
            {
                foreach (DisplayDeviceInfo info in this.m_dpList)
                {
                    if (info.DeviceName == strDPDeviceName)
                    {
                        this.m_strRemoteDPDeviceName = strDPDeviceName;
                        this.m_selectedDeviceInfo = info;
                        this.AdjustDefaultClientArea(info.Width, info.Height);
                        if (base.WindowState == FormWindowState.Normal)
                        {
                            this.ScaleForm(this.m_iDefaultClientAreaW, this.m_iDefaultClientAreaH);
                        }
                        else
                        {
                            this.m_iTouchAreaW = base.ClientSize.Width;
                            this.m_iTouchAreaH = base.ClientSize.Height;
                        }
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in , err={0}", exception.Message);
            }
        }

        private void DoShowConnectionControls(bool bShow)
        {
            if (bShow)
            {
                this.RLIPAddressLabel.Show();
                this.Port.Show();
                this.PortLabel.Show();
                this.ClearHistory.Show();
                this.AliasLabel.Show();
                this.AliasCombo.Show();
                this.IPAddr.Show();
                this.UserLabel.Show();
                this.UserID.Show();
                this.PwdLabel.Show();
                this.Password.Show();
                this.ConnectBtn.Show();
                this.UserHintLabel.Show();
                this.AliasCombo.Focus();
            }
            else
            {
                this.RLIPAddressLabel.Hide();
                this.Port.Hide();
                this.PortLabel.Hide();
                this.ClearHistory.Hide();
                this.AliasCombo.Hide();
                this.AliasLabel.Hide();
                this.IPAddr.Hide();
                this.UserLabel.Hide();
                this.UserID.Hide();
                this.PwdLabel.Hide();
                this.Password.Hide();
                this.ConnectBtn.Hide();
                this.UserHintLabel.Hide();
            }
        }

        /// <summary>
        /// Centers the status area horizontally. BottomCenter puts the message 200 px above the
        /// client bottom and any other alignment 500 px. Errors are red, other messages black.
        /// Example: client width 1280 and message width 576 give Left = (1280 − 576) / 2 = 352.
        /// </summary>
        private void DoShowStatusMessage(bool bShow, string msg, System.Drawing.ContentAlignment align, bool bShowProgressBar, bool bError)
        {
            if (bShow)
            {
                this.Message.Text = msg;
                this.Message.TextAlign = align;
                this.Message.Left = (base.ClientSize.Width - this.Message.Width) / 2;
                if (align == System.Drawing.ContentAlignment.BottomCenter)
                {
                    this.Message.Top = this.ClientRectangle.Bottom - 200;
                }
                else
                {
                    this.Message.Top = this.ClientRectangle.Bottom - 500;
                }
                if (bError)
                {
                    this.Message.ForeColor = System.Drawing.Color.Red;
                }
                else
                {
                    this.Message.ForeColor = System.Drawing.Color.Black;
                }
                this.Message.Show();
            }
            else
            {
                this.Message.Hide();
            }
            // The progress bar sits 30 px below the message and Cancel 30 px below the bar. Both
            // are toggled by bShowProgressBar alone, independent of bShow.
            if (bShowProgressBar)
            {
                this.ConnectProgressBar.Left = (base.ClientSize.Width - this.ConnectProgressBar.Width) / 2;
                this.ConnectProgressBar.Top = (this.Message.Top + this.Message.Height) + 30;
                this.ConnectProgressBar.Show();
                this.Cancel.Left = (base.ClientSize.Width - this.Cancel.Width) / 2;
                this.Cancel.Top = (this.ConnectProgressBar.Top + this.ConnectProgressBar.Height) + 30;
                this.Cancel.Show();
            }
            else
            {
                this.ConnectProgressBar.Hide();
                this.Cancel.Hide();
            }
        }

        /// <summary>
        /// EnumWindows callback whose lParam carries the streaming process id. A window of that
        /// process whose title matches the expected one (case-insensitive) is recorded, made a
        /// child of this form and sized to its client area; flag 0x40 is SWP_SHOWWINDOW. Returning
        /// false stops the enumeration, as it also does after an exception, and true moves on to
        /// the next window.
        /// </summary>
        private bool EnumWindowsCallback(IntPtr hWnd, IntPtr lParam)
        {
            try
            {
                int lpdwProcessId;
                PInvoke.GetWindowThreadProcessId(hWnd, out lpdwProcessId);
                if (lpdwProcessId == ((int)lParam))
                {
                    // The title is read into a 256-character buffer, and only the returned length
                    // is compared, so the unused capacity of the builder is ignored.
                    StringBuilder lpString = new StringBuilder(0x100);
                    int iTextLength = PInvoke.GetWindowText(hWnd, lpString, 0x100);
                    if (string.Compare(lpString.ToString(0, iTextLength), VMKClientDef.Streaming_App_Window_Title, true) == 0)
                    {
                        this.m_hWndStreaming = hWnd;
                        int iSetParentResult = PInvoke.SetParent(this.m_hWndStreaming, base.Handle);
                        int iResizeResult = PInvoke.SetWindowPos(this.m_hWndStreaming, IntPtr.Zero, 0, 0, base.ClientSize.Width, base.ClientSize.Height, 0x40);
                        DbgTrace.TraceAlways("SetAsStreamingWndParent, result={0}, streamHWnd={1}, procHandle={2}, streamingWidth={3}, streamingHeight={4}, resizeRes={5}", iSetParentResult, this.m_hWndStreaming, lParam, base.ClientSize.Width, base.ClientSize.Height, iResizeResult);
                        return false;
                    }
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in , err={0}", exception.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the saved devices and fills the alias combo. Setting SelectedItem raises
        /// SelectedIndexChanged, so UpdateConnectionControls may fill the fields, password
        /// included, before the explicit assignments below. A null SelDevice throws here and is
        /// logged, leaving the combo filled.
        /// </summary>
        private void InitDeviceList()
        {
            try
            {
                this.m_deviceList = new DeviceList();
                this.m_deviceList.Initialize();
                foreach (Device device in this.m_deviceList.Devices)
                {
                    this.AliasCombo.Items.Add(device.AliasName);
                }
                this.AliasCombo.SelectedItem = this.m_deviceList.SelDevice.AliasName;
                this.IPAddr.Text = this.m_deviceList.SelDevice.Address;
                this.Port.Text = this.m_deviceList.SelDevice.Port.ToString();
                this.UserID.Text = this.m_deviceList.SelDevice.User;
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in , err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Designer-style layout. It creates each control with fixed pixel positions and fonts,
        /// wires the Connect, Cancel, Clear History, alias, address, Load and Resize events, and
        /// attaches mainMenu1 as the form menu. Port starts hidden but DoShowConnectionControls
        /// shows it with the other fields. The alias combo is sorted, so aliases appear
        /// alphabetically. The client size set here is replaced by the defaults in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.RLIPAddressLabel = new Label();
            this.Port = new TextBox();
            this.UserID = new TextBox();
            this.UserLabel = new Label();
            this.PwdLabel = new Label();
            this.ConnectBtn = new Button();
            this.Message = new Label();
            this.Password = new MaskedTextBox();
            this.UserHintLabel = new Label();
            this.ConnectProgressBar = new ProgressBar();
            this.Cancel = new Button();
            this.Title_Crestron = new Label();
            this.Title_Remote = new Label();
            this.Title_Connection = new Label();
            this.CopyRight = new Label();
            this.TrademarkLabel = new Label();
            this.mainMenu1 = new MainMenu(this.components);
            this.ClearHistory = new Button();
            this.PortLabel = new Label();
            this.AliasCombo = new ComboBox();
            this.AliasLabel = new Label();
            this.IPAddr = new TextBox();
            base.SuspendLayout();
            this.RLIPAddressLabel.AutoSize = true;
            this.RLIPAddressLabel.Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.RLIPAddressLabel.Location = new System.Drawing.Point(0x174, 0x124);
            this.RLIPAddressLabel.Name = "RLIPAddressLabel";
            this.RLIPAddressLabel.Size = new System.Drawing.Size(0xea, 0x1c);
            this.RLIPAddressLabel.TabIndex = 0;
            this.RLIPAddressLabel.Text = "IP Address or Host Name:";
            this.Port.BackColor = System.Drawing.Color.White;
            this.Port.Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.Port.ForeColor = SystemColors.WindowText;
            this.Port.Location = new System.Drawing.Point(0x34c, 0x13c);
            this.Port.Name = "Port";
            this.Port.Size = new System.Drawing.Size(60, 0x22);
            this.Port.TabIndex = 2;
            this.Port.Visible = false;
            this.UserID.Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.UserID.Location = new System.Drawing.Point(0x178, 0x178);
            this.UserID.Name = "UserID";
            this.UserID.Size = new System.Drawing.Size(0x1b8, 0x22);
            this.UserID.TabIndex = 3;
            this.UserLabel.AutoSize = true;
            this.UserLabel.Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.UserLabel.Location = new System.Drawing.Point(0x174, 0x161);
            this.UserLabel.Name = "UserLabel";
            this.UserLabel.Size = new System.Drawing.Size(0x37, 0x1c);
            this.UserLabel.TabIndex = 2;
            this.UserLabel.Text = "User:";
            this.PwdLabel.AutoSize = true;
            this.PwdLabel.Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.PwdLabel.Location = new System.Drawing.Point(0x174, 0x1ac);
            this.PwdLabel.Name = "PwdLabel";
            this.PwdLabel.Size = new System.Drawing.Size(0x62, 0x1c);
            this.PwdLabel.TabIndex = 0x11;
            this.PwdLabel.Text = "Password:";
            this.ConnectBtn.BackColor = System.Drawing.Color.FromArgb(0, 0x99, 0xff);
            this.ConnectBtn.FlatStyle = FlatStyle.Flat;
            this.ConnectBtn.Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.ConnectBtn.ForeColor = SystemColors.Window;
            this.ConnectBtn.Location = new System.Drawing.Point(0x178, 0x1fc);
            this.ConnectBtn.Name = "ConnectBtn";
            this.ConnectBtn.Size = new System.Drawing.Size(120, 0x22);
            this.ConnectBtn.TabIndex = 5;
            this.ConnectBtn.Text = "Connect";
            this.ConnectBtn.UseVisualStyleBackColor = false;
            this.ConnectBtn.Click += new EventHandler(this.Connect_Click);
            this.Message.AutoSize = true;
            this.Message.Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.Message.Location = new System.Drawing.Point(0x31d, 0x223);
            this.Message.Name = "Message";
            this.Message.Size = new System.Drawing.Size(0x240, 0x1c);
            this.Message.TabIndex = 8;
            this.Message.Text = "This is a reserved label control for future message to the end user";
            this.Message.Visible = false;
            this.Password.Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.Password.Location = new System.Drawing.Point(0x178, 0x1c3);
            this.Password.Name = "Password";
            this.Password.Size = new System.Drawing.Size(0x1b8, 0x22);
            this.Password.TabIndex = 4;
            this.Password.UseSystemPasswordChar = true;
            this.UserHintLabel.AutoSize = true;
            this.UserHintLabel.Font = new System.Drawing.Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.UserHintLabel.ForeColor = System.Drawing.Color.DimGray;
            this.UserHintLabel.Location = new System.Drawing.Point(0x175, 0x195);
            this.UserHintLabel.Name = "UserHintLabel";
            this.UserHintLabel.Size = new System.Drawing.Size(0xc0, 0x13);
            this.UserHintLabel.TabIndex = 0x10;
            this.UserHintLabel.Text = "Domain\\User if domain joined";
            this.ConnectProgressBar.Location = new System.Drawing.Point(0x321, 0x26c);
            this.ConnectProgressBar.MarqueeAnimationSpeed = 50;
            this.ConnectProgressBar.Name = "ConnectProgressBar";
            this.ConnectProgressBar.Size = new System.Drawing.Size(440, 0x17);
            this.ConnectProgressBar.Step = 5;
            this.ConnectProgressBar.Style = ProgressBarStyle.Marquee;
            this.ConnectProgressBar.TabIndex = 7;
            this.Cancel.BackColor = System.Drawing.Color.FromArgb(0, 0x99, 0xff);
            this.Cancel.FlatStyle = FlatStyle.Flat;
            this.Cancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.Cancel.ForeColor = SystemColors.Window;
            this.Cancel.Location = new System.Drawing.Point(0x321, 0x245);
            this.Cancel.Name = "Cancel";
            this.Cancel.Size = new System.Drawing.Size(120, 0x22);
            this.Cancel.TabIndex = 6;
            this.Cancel.Text = "Cancel";
            this.Cancel.UseVisualStyleBackColor = false;
            this.Cancel.Click += new EventHandler(this.Cancel_Click);
            this.Title_Crestron.AutoSize = true;
            this.Title_Crestron.BackColor = System.Drawing.Color.Transparent;
            this.Title_Crestron.Font = new System.Drawing.Font("Segoe UI Light", 26.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.Title_Crestron.ForeColor = System.Drawing.Color.Gray;
            this.Title_Crestron.Location = new System.Drawing.Point(0x197, 0x48);
            this.Title_Crestron.Name = "Title_Crestron";
            this.Title_Crestron.Size = new System.Drawing.Size(0xb7, 60);
            this.Title_Crestron.TabIndex = 12;
            this.Title_Crestron.Text = "Crestron";
            this.Title_Remote.AutoSize = true;
            this.Title_Remote.BackColor = System.Drawing.Color.Transparent;
            this.Title_Remote.Font = new System.Drawing.Font("Segoe UI Light", 26.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.Title_Remote.ForeColor = System.Drawing.Color.FromArgb(0, 0x99, 0xff);
            this.Title_Remote.Location = new System.Drawing.Point(0x220, 0x48);
            this.Title_Remote.Name = "Title_Remote";
            this.Title_Remote.Size = new System.Drawing.Size(0xa7, 60);
            this.Title_Remote.TabIndex = 13;
            this.Title_Remote.Text = "Remote";
            this.Title_Connection.AutoSize = true;
            this.Title_Connection.BackColor = System.Drawing.Color.Transparent;
            this.Title_Connection.Font = new System.Drawing.Font("Segoe UI Light", 26.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.Title_Connection.ForeColor = System.Drawing.Color.FromArgb(0, 0, 0x40);
            this.Title_Connection.Location = new System.Drawing.Point(0x29a, 0x48);
            this.Title_Connection.Name = "Title_Connection";
            this.Title_Connection.Size = new System.Drawing.Size(0xee, 60);
            this.Title_Connection.TabIndex = 14;
            this.Title_Connection.Text = "Connection";
            this.CopyRight.AutoSize = true;
            this.CopyRight.Font = new System.Drawing.Font("Segoe UI", 14.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.CopyRight.ForeColor = System.Drawing.Color.DimGray;
            this.CopyRight.Location = new System.Drawing.Point(0x1f3, 0x2db);
            this.CopyRight.Name = "CopyRight";
            this.CopyRight.Size = new System.Drawing.Size(0x147, 0x20);
            this.CopyRight.TabIndex = 9;
            this.CopyRight.Text = "2016 Crestron Electronics, Inc";
            this.TrademarkLabel.AutoSize = true;
            this.TrademarkLabel.Font = new System.Drawing.Font("Segoe UI", 6.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.TrademarkLabel.Location = new System.Drawing.Point(0x1bf, 0x2f5);
            this.TrademarkLabel.Name = "TrademarkLabel";
            this.TrademarkLabel.Size = new System.Drawing.Size(0x1e9, 15);
            this.TrademarkLabel.TabIndex = 10;
            this.TrademarkLabel.Text = "All brand names, product names and trademarks are the property of their respective owners";
            this.ClearHistory.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClearHistory.FlatAppearance.BorderColor = System.Drawing.Color.White;
            this.ClearHistory.FlatStyle = FlatStyle.Flat;
            this.ClearHistory.Font = new System.Drawing.Font("Segoe UI", 11.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.ClearHistory.ForeColor = System.Drawing.Color.Black;
            this.ClearHistory.Location = new System.Drawing.Point(0x34c, 0xf8);
            this.ClearHistory.Name = "ClearHistory";
            this.ClearHistory.Size = new System.Drawing.Size(120, 0x22);
            this.ClearHistory.TabIndex = 6;
            this.ClearHistory.Text = "Clear History";
            this.ClearHistory.UseVisualStyleBackColor = false;
            this.ClearHistory.Click += new EventHandler(this.ClearHistory_Click);
            this.PortLabel.AutoSize = true;
            this.PortLabel.Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.PortLabel.Location = new System.Drawing.Point(0x348, 0x124);
            this.PortLabel.Name = "PortLabel";
            this.PortLabel.Size = new System.Drawing.Size(0x35, 0x1c);
            this.PortLabel.TabIndex = 11;
            this.PortLabel.Text = "Port:";
            this.AliasCombo.FlatStyle = FlatStyle.System;
            this.AliasCombo.Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.AliasCombo.ForeColor = SystemColors.WindowText;
            this.AliasCombo.FormattingEnabled = true;
            this.AliasCombo.ItemHeight = 28;
            this.AliasCombo.Location = new System.Drawing.Point(0x178, 0xfd);
            this.AliasCombo.Name = "AliasCombo";
            this.AliasCombo.Size = new System.Drawing.Size(440, 0x24);
            this.AliasCombo.Sorted = true;
            this.AliasCombo.TabIndex = 0;
            this.AliasCombo.SelectedIndexChanged += new EventHandler(this.OnAliasSelected);
            this.AliasCombo.TextChanged += new EventHandler(this.OnAliasTextChanged);
            this.AliasLabel.AutoSize = true;
            this.AliasLabel.Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.AliasLabel.Location = new System.Drawing.Point(0x174, 0xe5);
            this.AliasLabel.Name = "AliasLabel";
            this.AliasLabel.Size = new System.Drawing.Size(0x8f, 0x1c);
            this.AliasLabel.TabIndex = 15;
            this.AliasLabel.Text = "Friendly Name:";
            this.IPAddr.Font = new System.Drawing.Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.IPAddr.Location = new System.Drawing.Point(0x178, 0x13c);
            this.IPAddr.Name = "IPAddr";
            this.IPAddr.Size = new System.Drawing.Size(0x1b8, 0x22);
            this.IPAddr.TabIndex = 1;
            this.IPAddr.TextChanged += new EventHandler(this.OnIPAddrTextChanged);
            base.AutoScaleDimensions = new SizeF(8f, 19f);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.BackgroundImageLayout = ImageLayout.Stretch;
            base.ClientSize = new System.Drawing.Size(0x500, 800);
            base.Controls.Add(this.IPAddr);
            base.Controls.Add(this.AliasCombo);
            base.Controls.Add(this.AliasLabel);
            base.Controls.Add(this.PortLabel);
            base.Controls.Add(this.ClearHistory);
            base.Controls.Add(this.TrademarkLabel);
            base.Controls.Add(this.CopyRight);
            base.Controls.Add(this.Title_Connection);
            base.Controls.Add(this.Title_Remote);
            base.Controls.Add(this.Title_Crestron);
            base.Controls.Add(this.Cancel);
            base.Controls.Add(this.ConnectProgressBar);
            base.Controls.Add(this.UserHintLabel);
            base.Controls.Add(this.Password);
            base.Controls.Add(this.Message);
            base.Controls.Add(this.ConnectBtn);
            base.Controls.Add(this.PwdLabel);
            base.Controls.Add(this.UserID);
            base.Controls.Add(this.UserLabel);
            base.Controls.Add(this.Port);
            base.Controls.Add(this.RLIPAddressLabel);
            base.Font = new System.Drawing.Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.ForeColor = System.Drawing.Color.Black;
            base.Icon = (Icon)resources.GetObject("$this.Icon");
            base.Menu = this.mainMenu1;
            base.Name = "MainForm";
            this.Text = "Crestron Remote";
            base.Load += new EventHandler(this.OnLoaded);
            base.Resize += new EventHandler(this.MainForm_Resize);
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        /// <summary>
        /// Creates the five reusable top-level menu objects once and shows only Help. DoUpdateMenu
        /// adds the others later and relies on these objects already existing.
        /// </summary>
        private void InitMenu()
        {
            try
            {
                this.m_helpMenu = new MenuItem("Help");
                this.m_cmdMenu = new MenuItem(VMKClientDef.MenuItem_Command);
                this.m_dpMenu = new MenuItem("Display");
                this.m_langMenu = new MenuItem("Language");
                this.m_connMenu = new MenuItem("Connection");
                int iIndex = 0;
                this.AddOptionsMenu(ref iIndex);
                this.AddHelpMenu(ref iIndex);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in , err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Starts the upgrade chain. The version download runs on a background task and its bool
        /// result is discarded. OnDownloadDone starts the 2 s timer, whose handler shows the tray
        /// balloon on the UI thread, and clicking the balloon asks before RunUpgrade. It must run
        /// only once because of the translator's Add calls.
        /// </summary>
        private void InitUpgrade()
        {
            DbgTrace.TraceAlways("Started check for upgrade");
            this.updateSoftwareDelegate = new UpdateDelegate(this.SetupUpgradeNotification);
            this.SetupLanguageTranslator();
            this.upgradeManager = new UpgradeManager();
            this.upgradeManager.OnDownloadDone += new EventHandler<DownloadDoneEventArgs>(this.upgradeManager_OnDownloadDone);
            DbgTrace.TraceAlways("Will try to download upgrade version file");
            Task.Factory.StartNew<bool>(() => this.upgradeManager.DownloadVersionDetails());
        }

        /// <summary>
        /// Resets the remote display name and the language to their starting values before any
        /// server lists arrive.
        /// </summary>
        private void InitUserSettings()
        {
            try
            {
                this.m_strRemoteDPDeviceName = "";
                this.m_strLanguage = "en-US";
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in , err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Fits the device's aspect ratio into the default area by shrinking one side. A wider
        /// device keeps the default width and lowers the height, a taller one keeps the height and
        /// narrows the width, and equal ratios keep both. Example: with a 1280 × 800 default (ratio
        /// 1.6), 1920 × 1080 gives height 1280 × 1080 / 1920 = 720, and 1024 × 768 gives width 1024
        /// × 800 / 768 = 1066 after integer division.
        /// </summary>
        private void AdjustDefaultClientArea(int iDeviceWidth, int iDeviceHeight)
        {
            // Starts from the defaults every time, so successive display changes do not compound.
            this.m_iDefaultClientAreaW = VMKClientDef.ClientAreaWidth;
            this.m_iDefaultClientAreaH = VMKClientDef.ClientAreaHeight;
            double deviceRatio = (double)iDeviceWidth / iDeviceHeight;
            double defaultRatio = (double)this.m_iDefaultClientAreaW / this.m_iDefaultClientAreaH;
            if (deviceRatio > defaultRatio)
            {
                this.m_iDefaultClientAreaH = (this.m_iDefaultClientAreaW * iDeviceHeight) / iDeviceWidth;
            }
            else if (deviceRatio < defaultRatio)
            {
                this.m_iDefaultClientAreaW = (iDeviceWidth * this.m_iDefaultClientAreaH) / iDeviceHeight;
            }
        }

        /// <summary>
        /// Refreshes the menus first, itself through an Invoke. It then runs
        /// DoLaunchStreamingClient on the UI thread and waits, which includes the window search of
        /// up to about 10 s.
        /// </summary>
        internal void LaunchStreamingClient(string strToken, int iPort, NetworkProtocol protocol)
        {
            try
            {
                this.UpdateMenu();
                base.Invoke(new Action<string, int, NetworkProtocol>(this.DoLaunchStreamingClient), strToken, iPort, protocol);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in ShowConnectionControls, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Low 16 bits as a signed short. Example: 0x00C80064 gives 100; values of 0x8000 and above
        /// come out negative.
        /// </summary>
        public static short LoWord(int pDWord)
        {
            return (short)(pDWord & 0xffff);
        }

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so SetupUpgradeNotification is marshalled to
        /// the UI thread. It proceeds only if InitUpgrade has set the delegate.
        /// </summary>
        private void m_UpgradeUserMessageTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (this.updateSoftwareDelegate != null)
                {
                    base.Invoke(new UpdateDelegate(this.SetupUpgradeNotification));
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception on DownloadFileCompleted, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Acts only when the window state actually changes, so ordinary resizes are ignored.
        /// Maximized stretches the embedded window, and Normal rescales the form to the default
        /// area and refits it. Minimized is recorded but does nothing, so restoring from it to
        /// Normal runs NormalView again.
        /// </summary>
        private void MainForm_Resize(object sender, EventArgs e)
        {
            try
            {
                if (base.WindowState != this.LastWindowState)
                {
                    this.LastWindowState = base.WindowState;
                    if (base.WindowState == FormWindowState.Maximized)
                    {
                        this.MaximizedView();
                    }
                    else if (base.WindowState == FormWindowState.Normal)
                    {
                        this.NormalView();
                    }
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in MainForm_Resize, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Stretches the embedded streaming window over the maximized client area. With no window,
        /// only the size is logged.
        /// </summary>
        private void MaximizedView()
        {
            DbgTrace.TraceVerbose("MaximizedView, clientWidth={0}, clientHeigh={1}", base.ClientSize.Width, base.ClientSize.Height);
            if (this.m_hWndStreaming != IntPtr.Zero)
            {
                int iResizeResult = PInvoke.SetWindowPos(this.m_hWndStreaming, IntPtr.Zero, 0, 0, base.ClientSize.Width, base.ClientSize.Height, 0x40);
                DbgTrace.TraceAlways("Maximize video window, result={0}, streamHWnd={1}, procHandle={2}, streamingWidth={3}, streamingHeight={4}, resizeRes={5}", 0, this.m_hWndStreaming, 0, base.ClientSize.Width, base.ClientSize.Height, iResizeResult);
            }
        }

        /// <summary>
        /// ScaleForm returns the form to the default area and resets the touch area. The embedded
        /// window is then refitted to it.
        /// </summary>
        private void NormalView()
        {
            this.ScaleForm(this.m_iDefaultClientAreaW, this.m_iDefaultClientAreaH);
            if (this.m_hWndStreaming != IntPtr.Zero)
            {
                int iResizeResult = PInvoke.SetWindowPos(this.m_hWndStreaming, IntPtr.Zero, 0, 0, base.ClientSize.Width, base.ClientSize.Height, 0x40);
                DbgTrace.TraceAlways("Maximize video window, result={0}, streamHWnd={1}, procHandle={2}, streamingWidth={3}, streamingHeight={4}, resizeRes={5}", 0, this.m_hWndStreaming, 0, base.ClientSize.Width, base.ClientSize.Height, iResizeResult);
            }
        }

        /// <summary>
        /// Shows the popup on the UI thread. It has no catch, so Invoke failures reach the caller.
        /// </summary>
        internal void OnRightBtnRelease(int x, int y)
        {
            base.Invoke(new Action<int, int>(this.CreatePopupMenu), x, y);
        }

        /// <summary>
        /// Reuses a single About form, centers it over the main window and drops the popup menu.
        /// Flags 0x41 are SWP_NOSIZE | SWP_SHOWWINDOW, so only the position changes. Example: main
        /// form Left 100 and width 1280 with an About width of 400 gives x = 100 + 440 = 540.
        /// </summary>
        private void OnAbout(object sender, EventArgs e)
        {
            try
            {
                if (this.m_aboutForm == null)
                {
                    this.m_aboutForm = new AboutForm();
                }
                this.m_aboutForm.Show();
                int x = this.Left + ((base.Width - this.m_aboutForm.Width) / 2);
                int y = this.Top + ((base.Height - this.m_aboutForm.Height) / 2);
                PInvoke.SetWindowPos(this.m_aboutForm.Handle, IntPtr.Zero, x, y, 0, 0, 0x41);
                if (this.m_popupMenu != null)
                {
                    this.m_popupMenu.Dispose();
                    this.m_popupMenu = null;
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in OnAbout, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Picking an alias runs the saved-device lookup that fills the other fields.
        /// </summary>
        private void OnAliasSelected(object sender, EventArgs e)
        {
            try
            {
                this.UpdateConnectionControls(sender as ComboBox);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in OnAliasSelected, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Typing runs the same lookup, so the fields fill as soon as the text matches a saved
        /// alias.
        /// </summary>
        private void OnAliasTextChanged(object sender, EventArgs e)
        {
            try
            {
                this.UpdateConnectionControls(sender as ComboBox);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in OnAliasTextChanged, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Sends the clicked Command item's text with request code 2 through the TCP client's
        /// TcpHidClient.
        /// </summary>
        private void OnCmd(object sender, EventArgs e)
        {
            try
            {
                MenuItem item = sender as MenuItem;
                DbgTrace.TraceInformation("Send cmd to server, cmd={0}", item.Text);
                this.m_vmkClientTcp.TcpHidClient.SendRemoteCmd(2, item.Text);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in OnCmd, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Ends a session in three steps. Cancel_Click closes the network clients and the hook and
        /// restores the connection view, then the streaming process is closed, then the menu goes
        /// back to Help only.
        /// </summary>
        private void OnDisconnect(object sender, EventArgs e)
        {
            try
            {
                this.Cancel_Click(sender, e);
                this.CloseStreamingClient();
                this.ResetMenu();
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in OnLanguage, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Maps the clicked alias back to its DeviceName, stores it and requests that display. The
        /// first matching alias wins.
        /// </summary>
        private void OnDisplay(object sender, EventArgs e)
        {
            try
            {
                MenuItem item = sender as MenuItem;
                foreach (DisplayDeviceInfo info in this.m_dpList)
                {
                    if (info.DeviceNameAlias == item.Text)
                    {
                        this.RemoteDPDeviceName = info.DeviceName;
                        this.m_vmkClientTcp.TcpHidClient.SendRemoteDisplaysRequest(this.RemoteDPDeviceName);
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in OnDisplay, err={0}", exception.Message);
            }
        }

        private void OnIPAddrTextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The text is stored first because SendLanguagesRequest receives the Language property,
        /// which reads the stored value.
        /// </summary>
        private void OnLanguage(object sender, EventArgs e)
        {
            try
            {
                this.m_strLanguage = (sender as MenuItem).Text;
                this.m_vmkClientTcp.TcpHidClient.SendLanguagesRequest(this.Language);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in OnLanguage, err={0}", exception.Message);
            }
        }

        private void OnLoaded(object sender, EventArgs e)
        {
            try
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                this.m_strVersion = versionInfo.FileVersion;
                this.CopyRight.Text = $"© {this.CopyRight.Text}";
                DbgTrace.InitLogSessionHead();
                DbgTrace.InitLogLevelSettings(VMKClientDef.CrestronRemoteRegKey, "CRLog");
                this.InitDeviceList();
                this.InitUserSettings();
                this.ShowConnectionControls(true);
                this.ShowStatusMessage(false, null, System.Drawing.ContentAlignment.BottomCenter, false, false);
                this.m_vmkClientTcp = new VMKClientTcp(this);
                this.m_vmkClientUdp = new VMKClientUdp(this);
                this.ScaleForm(this.m_iDefaultClientAreaW, this.m_iDefaultClientAreaH);
                this.InitUpgrade();
                this.m_autodiscoveryService = new AutoDiscoveryService(this);
                this.m_autodiscoveryService.Initialize(0xa798);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in OnLoaded, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Raised on a thread other than the UI thread, since no SynchronizingObject is set. It
        /// disposes the hook and clears the process and window fields, which ends the
        /// DoCloseStreamingClient wait early and allows a new launch. Exceptions are swallowed.
        /// </summary>
        private void OnStreamingClientExited(object sender, EventArgs e)
        {
            try
            {
                DbgTrace.TraceAlways("Streaming client exited");
                MKHook.Dispose();
                this.m_streamingProc = null;
                this.m_hWndStreaming = IntPtr.Zero;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes every top-level menu and re-adds Help. The submenu objects survive, and because
        /// Contains is then false, the next DoUpdateMenu adds them to the bar again.
        /// </summary>
        private void ResetMenu()
        {
            try
            {
                this.mainMenu1.MenuItems.Clear();
                int iIndex = 0;
                this.AddOptionsMenu(ref iIndex);
                this.AddHelpMenu(ref iIndex);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in , err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Sets the client area to the given size and calls WinFormHelper.ScaleForm. The touch area
        /// then becomes the whole client rectangle starting at (0, 0).
        /// </summary>
        private void ScaleForm(int iPrescaleWidth, int iPrescaleHeight)
        {
            try
            {
                // ScaleFormBackTo100Percent is called only when both current dimensions differ
                // from the defaults; if only one differs, it is skipped.
                if ((this.m_iDefaultClientAreaW != base.ClientSize.Width) && (this.m_iDefaultClientAreaH != base.ClientSize.Height))
                {
                    WinFormHelper.ScaleFormBackTo100Percent(this);
                }
                base.ClientSize = new System.Drawing.Size(iPrescaleWidth, iPrescaleHeight);
                WinFormHelper.ScaleForm(this);
                this.m_iTouchAreaW = base.ClientRectangle.Width;
                this.m_iTouchAreaH = base.ClientRectangle.Height;
                this.m_iTouchAreaLeft = 0;
                this.m_iTouchAreaTop = 0;
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in , err={0}", exception.Message);
            }
        }

        /// <summary>
        /// High 16 bits as a signed short. Example: 0x00C80064 gives 200 (0xC8). Unlike LoWord,
        /// this is an instance member.
        /// </summary>
        public short HiWord(int pDWord)
        {
            return (short)((pDWord >> 0x10) & 0xffff);
        }

        /// <summary>
        /// Copies the names, so later changes to the caller's list don't reach the menu. A null
        /// list throws after Clear, which leaves the list empty. The menu changes only at the next
        /// DoUpdateMenu.
        /// </summary>
        internal void SetCmdsList(List<string> list)
        {
            try
            {
                this.m_cmdList.Clear();
                foreach (string str in list)
                {
                    this.m_cmdList.Add(str);
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in SetLanguageList, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Parses the strings into DisplayDeviceInfo objects in order. If one throws, the entries
        /// parsed before it stay and the rest are dropped.
        /// </summary>
        internal void SetDisplayOutputList(List<string> list)
        {
            try
            {
                this.m_dpList.Clear();
                for (int i = 0; i < list.Count; i++)
                {
                    DisplayDeviceInfo item = new DisplayDeviceInfo();
                    item.ParseDeviceInfo(list[i]);
                    this.m_dpList.Add(item);
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in SetDisplayNameList, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Same copy pattern as SetCmdsList, for language names.
        /// </summary>
        internal void SetLanguageList(List<string> list)
        {
            try
            {
                this.m_langList.Clear();
                foreach (string str in list)
                {
                    this.m_langList.Add(str);
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in SetLanguageList, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Points the log at LocalApplicationData\...\Log\&lt;ProductName&gt;_&lt;peer&gt;.log and
        /// creates the folder if needed. Nothing happens when the path already matches, ignoring
        /// case. Otherwise the entry count is reset and a new session header is written. Example:
        /// alias Room1 gives ProductName_Room1.log.
        /// </summary>
        private void SetLogFilePath(string peerAddr)
        {
            try
            {
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                folderPath = folderPath + @"\Crestron\Crestron Remote\Log";
                string createfile = $@"{folderPath}\{System.Windows.Forms.Application.ProductName}_{peerAddr}.log";
                if (string.Compare(DbgTrace.LogFilePath, createfile, true) != 0)
                {
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }
                    DbgTrace.SetLogFilePath(createfile, true);
                    DbgTrace.ResetLogEntryCount();
                    DbgTrace.InitLogSessionHead();
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in , err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Runs DoSetProductName on the UI thread. It has no catch.
        /// </summary>
        internal void SetProductName(string strProductName)
        {
            base.Invoke(new Action<string>(this.DoSetProductName), strProductName);
        }

        /// <summary>
        /// Runs DoSetRemoteDPDevice on the UI thread. It has no catch.
        /// </summary>
        internal void SetRemoteDPDevice(string strDPDeviceName)
        {
            base.Invoke(new Action<string>(this.DoSetRemoteDPDevice), strDPDeviceName);
        }

        /// <summary>
        /// Adds the four entries that GetTranslation looks up for the upgrade balloon and the
        /// confirmation dialog.
        /// </summary>
        private void SetupLanguageTranslator()
        {
            this.LanguageTranslatorDictionary.Add("BalloonTipTitle", "An WelraRex update is available.");
            this.LanguageTranslatorDictionary.Add("BalloonTipText", "Click here to start upgrading.");
            this.LanguageTranslatorDictionary.Add("ConfirmUpgradeDialogTitle", "Upgrade information");
            this.LanguageTranslatorDictionary.Add("ConfirmUpgradeMessage", "The new Crestron Remote software has been downloaded and is ready to be install.\r\nThe upgrade process will close the running Crestron Remote software to perform the upgrade.\r\nPress OK to contiune or Cancel to exit upgrade process.");
        }

        /// <summary>
        /// Creates a tray icon registered with components, so the form's Dispose releases it, then
        /// shows it and pops a balloon for 0x1388 = 5000 ms. Clicking the balloon leads to the
        /// upgrade confirmation. Each call creates another icon.
        /// </summary>
        private void SetupUpgradeNotification()
        {
            try
            {
                this.UpgradeNotifyIcon = new NotifyIcon(this.components);
                this.UpgradeNotifyIcon.BalloonTipClicked += new EventHandler(this.UpgradeNotifyIcon_BalloonTipClicked);
                this.UpgradeNotifyIcon.Icon = base.Icon;
                this.UpgradeNotifyIcon.Visible = true;
                this.UpgradeNotifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                this.UpgradeNotifyIcon.BalloonTipTitle = this.GetTranslation("BalloonTipTitle");
                this.UpgradeNotifyIcon.BalloonTipText = this.GetTranslation("BalloonTipText");
                this.UpgradeNotifyIcon.ShowBalloonTip(0x1388);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in SetupUpgradeNotification, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Runs DoShowConnectionControls on the UI thread. Errors are logged, not rethrown.
        /// </summary>
        internal void ShowConnectionControls(bool bShow)
        {
            try
            {
                base.Invoke(new Action<bool>(this.DoShowConnectionControls), bShow);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in ShowConnectionControls, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Runs DoShowStatusMessage on the UI thread with the same arguments. Errors are logged.
        /// </summary>
        internal void ShowStatusMessage(bool bShow, string msg, System.Drawing.ContentAlignment align, bool bShowProgressBar, bool bError)
        {
            try
            {
                base.Invoke(new Action<bool, string, System.Drawing.ContentAlignment, bool, bool>(this.DoShowStatusMessage), bShow, msg, align, bShowProgressBar, bError);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in ShowStatusMessage, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Looks up cb.Text as an alias. Only when SetSelDeviceProps reports a match are address,
        /// port, user and password copied into the fields, so an unknown alias leaves them as they
        /// are.
        /// </summary>
        private void UpdateConnectionControls(ComboBox cb)
        {
            try
            {
                if (this.m_deviceList.SetSelDeviceProps(cb.Text))
                {
                    this.IPAddr.Text = this.m_deviceList.SelDevice.Address;
                    this.Port.Text = this.m_deviceList.SelDevice.Port.ToString();
                    this.UserID.Text = this.m_deviceList.SelDevice.User;
                    this.Password.Text = this.m_deviceList.SelDevice.Password;
                }
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in UpdateConnectionControls, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// Runs DoUpdateMenu on the UI thread. It has no catch.
        /// </summary>
        internal void UpdateMenu()
        {
            base.Invoke(new MethodInvoker(this.DoUpdateMenu));
        }

        /// <summary>
        /// Rebuilds the bar in the fixed order Command, Display, Language, Connection, Help. One
        /// index is passed through all builders, so the shown menus are numbered contiguously from
        /// 0.
        /// </summary>
        internal void DoUpdateMenu()
        {
            try
            {
                int iIndex = 0;
                this.AddCmdMenu(ref iIndex);
                this.AddDisplayMenu(ref iIndex);
                this.AddLangMenu(ref iIndex);
                this.AddConnectionMenu(ref iIndex);
                this.AddOptionsMenu(ref iIndex);
                this.AddHelpMenu(ref iIndex);
            }
            catch (Exception exception)
            {
                DbgTrace.TraceError("Exception in DoUpdateMenu, err={0}", exception.Message);
            }
        }

        /// <summary>
        /// RunUpgrade starts only if the user picks OK in the confirmation box.
        /// </summary>
        private void UpgradeNotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            if (MessageBox.Show(this.GetTranslation("ConfirmUpgradeMessage"), this.GetTranslation("ConfirmUpgradeDialogTitle"), MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) == DialogResult.OK)
            {
                this.upgradeManager.RunUpgrade();
            }
        }

        /// <summary>
        /// Shows the upgrade notification through the stored delegate on the UI thread. If
        /// InitUpgrade has not run, it logs instead.
        /// </summary>
        private void UpgradeReady(object sender, EventArgs e)
        {
            if (this.updateSoftwareDelegate != null)
            {
                base.Invoke(this.updateSoftwareDelegate);
            }
            else
            {
                DbgTrace.TraceAlways("Error -> updateSoftwareDelegate == null");
            }
        }

        /// <summary>
        /// Called when the version download finishes. The notification waits for the 2 s timer.
        /// </summary>
        private void upgradeManager_OnDownloadDone(object sender, DownloadDoneEventArgs e)
        {
            this.CreateUserUpgradeTimer();
        }

        /// <summary>
        /// Handles two messages itself and passes all others to the base class. The right-click
        /// message opens the About popup and is not forwarded, replacing the default non-client
        /// handling. Message 0x7e8 replaces the touch rectangle.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == 0xa4)
            {
                // lParam holds screen coordinates, x in the low 16 bits and y in the high 16 bits.
                // ScreenToClient turns them into the client coordinates that the popup expects.
                System.Drawing.Point point = new System.Drawing.Point(m.LParam.ToInt32() & 0xffff, m.LParam.ToInt32() >> 0x10);
                PInvoke.ScreenToClient(base.Handle, ref point);
                DbgTrace.TraceVerbose("WM_NCRBUTTONDOWN, x={0}, y={1}", point.X, point.Y);
                this.CreatePopupMenu(point.X, point.Y);
                return;
            }
            // wParam packs left and top, lParam packs right and bottom, and width and height are
            // the differences. Example: wParam 0x00140010 and lParam 0x02D00500 give left 16, top
            // 20, right 1280 and bottom 720, so width 1264 and height 700.
            if (m.Msg == 0x7e8)
            {
                this.m_iTouchAreaLeft = LoWord(m.WParam.ToInt32());
                this.m_iTouchAreaTop = this.HiWord(m.WParam.ToInt32());
                int iRight = LoWord(m.LParam.ToInt32());
                int iBottom = this.HiWord(m.LParam.ToInt32());
                DbgTrace.TraceVerbose("WM_USER+100 msg, L={0}, T={1}, R={2}, B={3}", this.m_iTouchAreaLeft, this.m_iTouchAreaTop, iRight, iBottom);
                this.m_iTouchAreaW = iRight - this.m_iTouchAreaLeft;
                this.m_iTouchAreaH = iBottom - this.m_iTouchAreaTop;
                DbgTrace.TraceVerbose("WM_USER+100 msg, Left={0}, Top={1}, Right={2}, Bottom={3}, touchW={4}, touchH={5}", this.m_iTouchAreaLeft, this.m_iTouchAreaTop, iRight, iBottom, this.m_iTouchAreaW, this.m_iTouchAreaH);
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Returns an empty string for an unknown id instead of throwing.
        /// </summary>
        private string GetTranslation(string id)
        {
            string str = string.Empty;
            if (this.LanguageTranslatorDictionary.ContainsKey(id))
            {
                str = this.LanguageTranslatorDictionary[id];
            }
            return str;
        }

        internal VMKClientTcp VMKClientTcp
        {
            get
            {
                return this.m_vmkClientTcp;
            }
        }

        internal VMKClientUdp VMKClientUdp
        {
            get
            {
                return this.m_vmkClientUdp;
            }
        }

        internal AutoDiscoveryService AutoDiscoveryService
        {
            get
            {
                return this.m_autodiscoveryService;
            }
        }

        internal string Version
        {
            get
            {
                return this.m_strVersion;
            }
        }

        internal string ServerVersion
        {
            get
            {
                return this.m_strServerVersion;
            }
            set
            {
                this.m_strServerVersion = value;
            }
        }

        internal string Language
        {
            get
            {
                return this.m_strLanguage;
            }
        }

        /// <summary>
        /// Set from outside. The menus read it only at the next DoUpdateMenu.
        /// </summary>
        internal ulong Capability
        {
            get
            {
                return this.m_iCapability;
            }
            set
            {
                this.m_iCapability = value;
            }
        }

        /// <summary>
        /// Zero until EnumWindowsCallback finds the streaming window, and zero again after the
        /// child exits or is closed.
        /// </summary>
        internal IntPtr StreamingHWnd
        {
            get
            {
                return this.m_hWndStreaming;
            }
        }

        internal string RemoteDPDeviceName
        {
            get
            {
                return this.m_strRemoteDPDeviceName;
            }
            set
            {
                this.m_strRemoteDPDeviceName = value;
            }
        }

        /// <summary>
        /// The touch rectangle kept by ScaleForm, DoSetRemoteDPDevice and WndProc. The setters let
        /// other classes replace it.
        /// </summary>
        internal int TouchAreaLeft
        {
            get
            {
                return this.m_iTouchAreaLeft;
            }
            set
            {
                this.m_iTouchAreaLeft = value;
            }
        }

        internal int TouchAreaTop
        {
            get
            {
                return this.m_iTouchAreaTop;
            }
            set
            {
                this.m_iTouchAreaTop = value;
            }
        }

        internal int TouchWidth
        {
            get
            {
                return this.m_iTouchAreaW;
            }
            set
            {
                this.m_iTouchAreaW = value;
            }
        }

        internal int TouchHeight
        {
            get
            {
                return this.m_iTouchAreaH;
            }
            set
            {
                this.m_iTouchAreaH = value;
            }
        }

        internal DeviceList DeviceList
        {
            get
            {
                return this.m_deviceList;
            }
        }

        /// <summary>
        /// Last state seen by MainForm_Resize. It starts as Normal, the enum's default value, so
        /// the first maximize counts as a change.
        /// </summary>
        public FormWindowState LastWindowState
        {
            get
            {
                return this._lastWindowState;
            }
            set
            {
                this._lastWindowState = value;
            }
        }

        /// <summary>
        /// Parameterless callback type used for the upgrade notification.
        /// </summary>
        public delegate void UpdateDelegate();
    }
}
