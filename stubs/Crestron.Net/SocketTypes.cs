// Stand-in for the maker's Crestron.Net.Socket types and its wire format:
// one message is one line of text, the message name, then its fields, separated by tabs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Crestron.Net.Socket
{
	[Flags]
	public enum NetworkProtocol { HID = 1, UDP = 2 }

	public enum SocketEventType { Connect, ConnectionFailed, Disconnect, Error }

	public enum UdpCipPacketType { HostNameQuery, HostNameQueryResp }

	public static class CnWireFormat
	{
		public static string Encode(string name, params object[] fields)
		{
			return string.Join("\t", new[] { name }.Concat(fields.Select(f => Convert.ToString(f)))) + "\n";
		}

		public static string[] Decode(string line)
		{
			return line.TrimEnd('\r', '\n').Split('\t');
		}
	}

	public class SocketEventArgs : EventArgs
	{
		public SocketEventType SocketEventType { get; internal set; }
		public object CustParam { get; internal set; }
	}

	public class AuthenticateResponseEventArgs : EventArgs
	{
		public string Token { get; internal set; }
		public int Port { get; internal set; }
		public NetworkProtocol Protocol { get; internal set; }
	}

	public class CapabilityResponseEventArgs : EventArgs
	{
		public string ProductName { get; internal set; }
		public string Version { get; internal set; }
		public ulong Capability { get; internal set; }
	}

	public class LanguagesResponseEventArgs : EventArgs
	{
		public string CurLanguage { get; internal set; }
		public List<string> LanguageList { get; internal set; }
	}

	public class RemoteDisplaysResponseEventArgs : EventArgs
	{
		public string RemoteDPDeviceName { get; internal set; }
		public List<string> DisplayOutputList { get; internal set; }
	}

	public class RemoteCmdsResponseEventArgs : EventArgs
	{
		public List<string> CmdList { get; internal set; }
	}

	public class RemoteCmdFeedbackEventArgs : EventArgs
	{
		public string CmdFeedback { get; internal set; }
	}

	public class MonitorStatusResponseEventArgs : EventArgs
	{
		public string Status { get; internal set; }
	}

	public class SessionStatusResponseEventArgs : EventArgs
	{
		public string Status { get; internal set; }
	}

	public class AutoDiscoveryQueryResponseEventArgs : EventArgs
	{
		public UdpCipPacketType PacketType { get; internal set; }
		public string HostName { get; internal set; }
		public IPAddress IpAddr { get; internal set; }
		public int Flag { get; internal set; }
		public object CustParam { get; internal set; }
	}

	public class AutoDiscoveryQueryEventArgs : EventArgs
	{
		public string HostName { get; internal set; }
		public object CustParam { get; internal set; }
	}
}
