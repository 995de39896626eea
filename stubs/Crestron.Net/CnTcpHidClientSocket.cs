// Stand-in for the maker's Crestron.Net.Socket.CnTcpHidClientSocket: connects in the background,
// retries about every two seconds until Dispose, reads the device's lines and hands them to Parser.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.Net.Utils;

namespace Crestron.Net.Socket
{
	public class CnTcpHidParser
	{
		public event EventHandler<AuthenticateResponseEventArgs> AuthenticationResponse;
		public event EventHandler<CapabilityResponseEventArgs> CapabilityResponse;
		public event EventHandler<LanguagesResponseEventArgs> LauguagessResponse;
		public event EventHandler<RemoteDisplaysResponseEventArgs> RemoteDisplaysResponse;
		public event EventHandler<RemoteCmdsResponseEventArgs> RemoteCmdsResponse;
		public event EventHandler<RemoteCmdFeedbackEventArgs> RemoteCmdFeedback;
		public event EventHandler<MonitorStatusResponseEventArgs> MonitorStatusResponse;
		public event EventHandler<SessionStatusResponseEventArgs> SessionStatusResponse;

		internal void Parse(object sender, string line)
		{
			string[] f = CnWireFormat.Decode(line);
			switch (f[0]) {
				case "AuthenticateResponse":
					Raise(AuthenticationResponse, sender, new AuthenticateResponseEventArgs { Token = f[1], Port = int.Parse(f[2]), Protocol = (NetworkProtocol)Enum.Parse(typeof(NetworkProtocol), f[3]) });
					break;
				case "CapabilityResponse":
					Raise(CapabilityResponse, sender, new CapabilityResponseEventArgs { ProductName = f[1], Version = f[2], Capability = ulong.Parse(f[3]) });
					break;
				case "LanguagesResponse":
					Raise(LauguagessResponse, sender, new LanguagesResponseEventArgs { CurLanguage = f[1], LanguageList = f.Skip(2).ToList() });
					break;
				case "RemoteDisplaysResponse":
					Raise(RemoteDisplaysResponse, sender, new RemoteDisplaysResponseEventArgs { RemoteDPDeviceName = f[1], DisplayOutputList = f.Skip(2).ToList() });
					break;
				case "RemoteCmdsResponse":
					Raise(RemoteCmdsResponse, sender, new RemoteCmdsResponseEventArgs { CmdList = f.Skip(1).ToList() });
					break;
				case "RemoteCmdFeedback":
					Raise(RemoteCmdFeedback, sender, new RemoteCmdFeedbackEventArgs { CmdFeedback = f[1] });
					break;
				case "MonitorStatusResponse":
					Raise(MonitorStatusResponse, sender, new MonitorStatusResponseEventArgs { Status = f[1] });
					break;
				case "SessionStatusResponse":
					Raise(SessionStatusResponse, sender, new SessionStatusResponseEventArgs { Status = f[1] });
					break;
				default:
					DbgTrace.TraceError("CnTcpHidParser: unknown message {0}", f[0]);
					break;
			}
		}

		static void Raise<T>(EventHandler<T> handler, object sender, T args) where T : EventArgs
		{
			if (handler != null) {
				handler(sender, args);
			}
		}
	}

	public class CnTcpHidClientSocket : CnHidSender
	{
		const int RetryDelayMs = 2000;
		readonly bool m_bSecure;
		readonly object m_syncObj = new object();
		readonly ManualResetEvent m_disposed = new ManualResetEvent(false);
		TcpClient m_client = new TcpClient();
		Stream m_stream;
		string m_strResolvedIp;

		public event EventHandler<SocketEventArgs> SocketEvent;
		public CnTcpHidParser Parser { get; } = new CnTcpHidParser();
		public TcpClient Client { get { return m_client; } }

		public CnTcpHidClientSocket() : this(false)
		{
		}

		public CnTcpHidClientSocket(bool secure)
		{
			m_bSecure = secure;
		}

		public void SetIpResolvedByAutoDiscovery(string ip)
		{
			m_strResolvedIp = ip;
		}

		public void Initialize(string url, int port)
		{
			Thread thread = new Thread(() => Run(url, port));
			thread.IsBackground = true;
			thread.Start();
		}

		bool IsDisposed { get { return m_disposed.WaitOne(0); } }

		void Run(string url, int port)
		{
			while (!IsDisposed) {
				TcpClient client = new TcpClient();
				m_client = client;
				string address = m_strResolvedIp ?? url;
				try {
					client.Connect(address, port);
				}
				catch (Exception e) {
					DbgTrace.TraceInformation("CnTcpHidClientSocket: connect to {0} failed, err={1}", address, e.Message);
					client.Client?.Close();  // the socket only: Client stays and answers Connected = false
					RaiseSocketEvent(SocketEventType.ConnectionFailed, url);
					m_disposed.WaitOne(RetryDelayMs);
					continue;
				}
				SocketEventType end = SocketEventType.Disconnect;
				try {
					lock (m_syncObj) {
						m_stream = client.GetStream();
					}
					RaiseSocketEvent(SocketEventType.Connect, url);
					StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
					string line;
					while (!IsDisposed && (line = reader.ReadLine()) != null) {
						Parser.Parse(this, line);
					}
				}
				catch (Exception e) {
					DbgTrace.TraceInformation("CnTcpHidClientSocket: connection fault, err={0}", e.Message);
					end = SocketEventType.Error;
				}
				lock (m_syncObj) {
					m_stream = null;
				}
				client.Close();
				RaiseSocketEvent(end, url);
				m_disposed.WaitOne(RetryDelayMs);
			}
		}

		void RaiseSocketEvent(SocketEventType type, string url)
		{
			EventHandler<SocketEventArgs> handler = SocketEvent;
			if (handler != null && !IsDisposed) {
				handler(this, new SocketEventArgs { SocketEventType = type, CustParam = url });
			}
		}

		public void Dispose()
		{
			m_disposed.Set();
			m_client.Close();
		}

		protected override void Send(string name, params object[] fields)
		{
			byte[] data = Encoding.UTF8.GetBytes(CnWireFormat.Encode(name, fields));
			lock (m_syncObj) {
				if (m_stream == null) {
					return;
				}
				try {
					m_stream.Write(data, 0, data.Length);
				}
				catch (Exception e) {
					DbgTrace.TraceError("CnTcpHidClientSocket: send failed, err={0}", e.Message);
					m_client.Close();
				}
			}
		}

		public void SendAuthenticateRequest(string user, string password) { Send("AuthenticateRequest", user, password); }
		public void SendCapabilityRequest(string version) { Send("CapabilityRequest", version); }
		public void SendLanguagesRequest(string language) { Send("LanguagesRequest", language); }
		public void SendRemoteDisplaysRequest(string displayName) { Send("RemoteDisplaysRequest", displayName); }
		public void SendRemoteCmdsRequest() { Send("RemoteCmdsRequest"); }
		public void SendRemoteCmd(int type, string text) { Send("RemoteCmd", type, text); }
	}
}
