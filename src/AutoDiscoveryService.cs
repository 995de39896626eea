/*
 * Listens for UDP auto-discovery traffic through a CnUdpCipServerSocket and uses host-name query
 * responses to give the MainForm's TCP client an IP address for the selected device. Initialize
 * creates the socket and subscribes both handlers. ResolveHostNameByAutoDiscovery broadcasts a
 * query, and replies come back through OnAutodiscoveryQueryResponseEvent into
 * OnHostNameQueryResponse. The last resolved address is kept in m_strAutodiscoveredIp, which
 * callers can also overwrite through AutoDiscoveredIp.
 */
using Crestron.Net.Socket;
using Crestron.Net.Utils;
using System;

namespace WelraRex
{
	class AutoDiscoveryService
	{
		protected MainForm m_mainForm;
		/// <summary>
		/// Null until Initialize runs and again after Dispose, so a query sent outside that window
		/// is skipped.
		/// </summary>
		CnUdpCipServerSocket m_autodiscoveryService = null;
		string m_strAutodiscoveredIp = null;

		internal string AutoDiscoveredIp { get { return m_strAutodiscoveredIp; } set { m_strAutodiscoveredIp = value; } }

		public AutoDiscoveryService(MainForm mainForm) {
			m_mainForm = mainForm;
		}

		/// <summary>
		/// Clearing the field after disposal makes a second Dispose call do nothing.
		/// </summary>
		public void Dispose() {
			if (m_autodiscoveryService != null) {
				m_autodiscoveryService.Dispose();
				m_autodiscoveryService = null;
			}
		}

		internal void Initialize(int iPort)
		{
			try
			{
				m_autodiscoveryService = new CnUdpCipServerSocket();
				m_autodiscoveryService.AutoDiscoveryQueryResponseEvent += OnAutodiscoveryQueryResponseEvent;
				m_autodiscoveryService.AutoDiscoveryQueryEvent += OnAutoDiscoveryQueryEvent;
				m_autodiscoveryService.Initialize(null, 42872);
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception TestClientVMKTcp, err={0}", e.Message);
			}
		}

		/// <summary>
		/// Incoming queries are only traced, and this handler sends no reply.
		/// </summary>
		private void OnAutoDiscoveryQueryEvent(object sender, AutoDiscoveryQueryEventArgs args)
		{
			try
			{
				DbgTrace.TraceAlways("OnAutoDiscoveryQueryEvent ");
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception OnAutodiscoveryResponse, err={0}", e.Message);
			}
		}

		private void OnAutodiscoveryQueryResponseEvent(object sender, AutoDiscoveryQueryResponseEventArgs args)
		{
			try
			{
				DbgTrace.TraceInformation("OnAutodiscoveryQueryResponseEvent PacketType= " + args.PacketType.ToString());

				// Only HostNameQueryResp packets are acted on; every other type is just logged
				// above.
				switch (args.PacketType)
				{
					case UdpCipPacketType.HostNameQueryResp:
						OnHostNameQueryResponse(args);
						break;
				}
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception OnAutodiscoveryResponse, err={0}", e.Message);
			}
		}

		/// <summary>
		/// Nothing happens while VMKClientTcp is null. When bit 0x8000 of Flag is set, a reply
		/// whose host name or IP equals the selected Address is handled. A disconnected TCP HID
		/// client is disposed and re-created on the selected port and address, then given the new
		/// IP. Without that bit, only a host-name match counts, and the IP is stored even when no
		/// TCP HID client exists.
		/// </summary>
		private void OnHostNameQueryResponse(AutoDiscoveryQueryResponseEventArgs args)
		{
			try
			{
				DbgTrace.TraceInformation("OnHostNameQueryResponse");
				if (m_mainForm.VMKClientTcp != null) {
					if ((args.Flag & 0x8000) == 0x8000) {
						if (args.HostName == m_mainForm.DeviceList.SelDevice.Address || args.IpAddr.ToString() == m_mainForm.DeviceList.SelDevice.Address) {
							if (m_mainForm.VMKClientTcp.TcpHidClient != null) {
								DbgTrace.TraceInformation("Received online broadcat = {0}, current connect status={1}", args.IpAddr, m_mainForm.VMKClientTcp.TcpHidClient.Client.Connected);
								if (!m_mainForm.VMKClientTcp.TcpHidClient.Client.Connected) {
									m_mainForm.VMKClientTcp.DisposeTcpHidClient();
									m_mainForm.VMKClientTcp.Initialize(m_mainForm.DeviceList.SelDevice.Port, m_mainForm.DeviceList.SelDevice.Address);
								}
								m_mainForm.VMKClientTcp.TcpHidClient.SetIpResolvedByAutoDiscovery(args.IpAddr.ToString());
								m_strAutodiscoveredIp = args.IpAddr.ToString();
							}
						}
					}
					else 
					if (m_mainForm.DeviceList.SelDevice.Address == args.HostName) {
						if (m_mainForm.VMKClientTcp.TcpHidClient != null) {
							m_mainForm.VMKClientTcp.TcpHidClient.SetIpResolvedByAutoDiscovery(args.IpAddr.ToString());
						}
						m_strAutodiscoveredIp = args.IpAddr.ToString();
						DbgTrace.TraceInformation("Resolved host name to addr = {0}", args.IpAddr);
					}
				}
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception on AutoDiscoveryService-OnHostNameQueryResponse, err={0}", e.Message);
			}
		}

		/// <summary>
		/// Only sends the broadcast; any answer arrives later through the response event, so no
		/// address is known when this returns.
		/// </summary>
		internal void ResolveHostNameByAutoDiscovery(string hostName)
		{
			DbgTrace.TraceError("Will try to resolve hostname by AutoDiscovery Hostname=" + hostName);
			try
			{
				if (m_autodiscoveryService != null) {
					m_autodiscoveryService.BroadcastHostNameQuery(hostName);
				}
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception ResolveHostNameByAutoDiscovery, err={0}", e.Message);
			}
		}
	}
}
