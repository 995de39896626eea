// Stand-in for the maker's Crestron.Net.Socket UDP sockets: the HID lines over UDP (CnUdpCipClientSocket)
// and the autodiscovery host name query and answer (CnUdpCipServerSocket), kept on this machine.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.Net.Utils;

namespace Crestron.Net.Socket
{
	/// <summary>The HID messages that the TCP and the UDP client send alike.</summary>
	public abstract class CnHidSender
	{
		protected abstract void Send(string name, params object[] fields);

		public void SendMouseMove(int x, int y, bool absolute) { Send("MouseMove", x, y, absolute); }
		public void SendLBtnPress(int x, int y, bool absolute) { Send("LBtnPress", x, y, absolute); }
		public void SendLBtnRelease(int x, int y, bool absolute) { Send("LBtnRelease", x, y, absolute); }
		public void SendRBtnPress(int x, int y, bool absolute) { Send("RBtnPress", x, y, absolute); }
		public void SendRBtnRelease(int x, int y, bool absolute) { Send("RBtnRelease", x, y, absolute); }
		public void SendKeyDown(ushort key, ushort mod) { Send("KeyDown", key, mod); }
		public void SendKeyUp(ushort key, ushort mod) { Send("KeyUp", key, mod); }
	}

	public class CnUdpCipClientSocket : CnHidSender
	{
		UdpClient m_client;

		public void Initialize(string address, int port)
		{
			m_client = new UdpClient();
			m_client.Connect(address, port);
		}

		protected override void Send(string name, params object[] fields)
		{
			byte[] data = Encoding.UTF8.GetBytes(CnWireFormat.Encode(name, fields));
			m_client.Send(data, data.Length);
		}

		public void Dispose()
		{
			if (m_client != null) {
				m_client.Close();
			}
		}
	}

	public class CnUdpCipServerSocket
	{
		public const int DevicePort = 41794;
		public static readonly IPAddress LoopbackBroadcast = IPAddress.Parse("127.255.255.255");
		UdpClient m_udp;

		public event EventHandler<AutoDiscoveryQueryResponseEventArgs> AutoDiscoveryQueryResponseEvent;
		public event EventHandler<AutoDiscoveryQueryEventArgs> AutoDiscoveryQueryEvent;

		public void Initialize(string localAddress, int port)
		{
			m_udp = new UdpClient(new IPEndPoint(localAddress == null ? IPAddress.Any : IPAddress.Parse(localAddress), port));
			m_udp.EnableBroadcast = true;
			Thread thread = new Thread(Receive);
			thread.IsBackground = true;
			thread.Start();
		}

		void Receive()
		{
			UdpClient udp = m_udp;
			while (true) {
				IPEndPoint from = null;
				string[] f;
				try {
					f = CnWireFormat.Decode(Encoding.UTF8.GetString(udp.Receive(ref from)));
				}
				catch (Exception) {
					return;  // closed by Dispose
				}
				try {
					if (f[0] == "HostNameQueryResp" && AutoDiscoveryQueryResponseEvent != null) {
						AutoDiscoveryQueryResponseEvent(this, new AutoDiscoveryQueryResponseEventArgs {
							PacketType = UdpCipPacketType.HostNameQueryResp, HostName = f[1], IpAddr = IPAddress.Parse(f[2]), Flag = int.Parse(f[3]), CustParam = from.ToString() });
					}
					else if (f[0] == "HostNameQuery" && AutoDiscoveryQueryEvent != null) {
						AutoDiscoveryQueryEvent(this, new AutoDiscoveryQueryEventArgs { HostName = f[1], CustParam = from.ToString() });
					}
				}
				catch (Exception e) {
					DbgTrace.TraceError("CnUdpCipServerSocket: bad packet from {0}, err={1}", from, e.Message);
				}
			}
		}

		public void BroadcastHostNameQuery(string hostName)
		{
			byte[] data = Encoding.UTF8.GetBytes(CnWireFormat.Encode("HostNameQuery", hostName));
			m_udp.Send(data, data.Length, new IPEndPoint(LoopbackBroadcast, DevicePort));
		}

		public void Dispose()
		{
			if (m_udp != null) {
				m_udp.Close();
				m_udp = null;
			}
		}
	}
}
