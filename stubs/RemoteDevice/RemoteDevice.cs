// Stand-in for the remote device: answers the client's TCP requests from its options and from what it
// is asked, takes the HID lines over TCP (and UDP 42904 with --udp), answers autodiscovery host name
// queries and says "I am online" when it starts. It prints one line for each message it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.Net.Socket;

namespace RemoteDevice
{
	static class Program
	{
		const int UdpHidPort = 0xa798, ClientDiscoveryPort = 42872;
		static readonly Dictionary<string, string> ms_options = new Dictionary<string, string> {
			{ "port", "49500" }, { "user", "Administrator" }, { "password", "" }, { "hostname", Dns.GetHostName() },
			{ "address", "127.0.0.1" }, { "product", "Remote Device" }, { "displays", "DISPLAY1|Display 1|1920|1080" },
			{ "languages", "en-US" }, { "commands", "" }, { "udp", null }
		};
		static readonly object ms_outSync = new object();

		static string[] List(string name, char separator)
		{
			return ms_options[name].Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
		}

		static void Print(string source, string line)
		{
			lock (ms_outSync) {
				Console.WriteLine("{0}: {1}", source, line.TrimEnd('\n').Replace('\t', ' '));
			}
		}

		static void Main(string[] args)
		{
			for (int i = 0; i < args.Length; i++) {
				string name = args[i].TrimStart('-');
				ms_options[name] = (name == "udp") ? "" : args[++i];
			}
			TcpListener listener = new TcpListener(IPAddress.Any, int.Parse(ms_options["port"]));
			listener.Start();
			if (ms_options["udp"] != null) {
				Start(() => ReceiveUdp(new UdpClient(UdpHidPort), (from, line) => Print("udp", line)));
			}
			UdpClient discovery = new UdpClient(CnUdpCipServerSocket.DevicePort) { EnableBroadcast = true };
			Start(() => ReceiveUdp(discovery, (from, line) => OnDiscovery(discovery, from, line)));
			SendDiscovery(discovery, new IPEndPoint(CnUdpCipServerSocket.LoopbackBroadcast, ClientDiscoveryPort), 0x8000);
			Print("device", "listening on " + ms_options["port"]);
			while (true) {
				TcpClient client = listener.AcceptTcpClient();
				Start(() => Serve(client));
			}
		}

		static void Start(ThreadStart run)
		{
			new Thread(run) { IsBackground = true }.Start();
		}

		static void ReceiveUdp(UdpClient udp, Action<IPEndPoint, string> onLine)
		{
			while (true) {
				IPEndPoint from = null;
				string line = Encoding.UTF8.GetString(udp.Receive(ref from));
				onLine(from, line);
			}
		}

		static void OnDiscovery(UdpClient discovery, IPEndPoint from, string line)
		{
			Print("discovery", line);
			string[] f = CnWireFormat.Decode(line);
			if (f[0] == "HostNameQuery" && string.Equals(f[1], ms_options["hostname"], StringComparison.OrdinalIgnoreCase)) {
				SendDiscovery(discovery, from, 0);
			}
		}

		static void SendDiscovery(UdpClient discovery, IPEndPoint to, int flag)
		{
			byte[] data = Encoding.UTF8.GetBytes(CnWireFormat.Encode("HostNameQueryResp", ms_options["hostname"], ms_options["address"], flag));
			discovery.Send(data, data.Length, to);
		}

		static void Serve(TcpClient client)
		{
			using (client) {
				StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
				StreamWriter writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
				string line;
				try {
					while ((line = reader.ReadLine()) != null) {
						Print("tcp", line);
						foreach (string answer in Answer(CnWireFormat.Decode(line))) {
							writer.Write(answer);
						}
					}
				}
				catch (IOException) {
				}
			}
		}

		static IEnumerable<string> Answer(string[] f)
		{
			string[] displays = List("displays", ';'), languages = List("languages", ','), commands = List("commands", ',');
			switch (f[0]) {
				case "AuthenticateRequest":
					if (f[1] != ms_options["user"] || f[2] != ms_options["password"]) {
						yield return CnWireFormat.Encode("AuthenticateResponse", "", 0, NetworkProtocol.HID);
						break;
					}
					NetworkProtocol protocol = (ms_options["udp"] != null) ? NetworkProtocol.UDP : NetworkProtocol.HID;
					yield return CnWireFormat.Encode("AuthenticateResponse", Guid.NewGuid().ToString("N"), int.Parse(ms_options["port"]) + 1, protocol);
					yield return CnWireFormat.Encode("SessionStatusResponse", "Active");
					yield return CnWireFormat.Encode("MonitorStatusResponse", "On");
					break;
				case "CapabilityRequest":
					int capability = (displays.Length > 0 ? 1 : 0) | (commands.Length > 0 ? 2 : 0) | (languages.Length > 0 ? 4 : 0);
					yield return CnWireFormat.Encode("CapabilityResponse", ms_options["product"], "1.0.0", capability);
					break;
				case "LanguagesRequest":
					string language = languages.Contains(f[1]) ? f[1] : languages.FirstOrDefault();
					yield return CnWireFormat.Encode("LanguagesResponse", new object[] { language }.Concat(languages).ToArray());
					break;
				case "RemoteDisplaysRequest":
					string[] names = displays.Select(d => d.Split('|')[0]).ToArray();
					string display = names.Contains(f[1]) ? f[1] : names.FirstOrDefault();
					yield return CnWireFormat.Encode("RemoteDisplaysResponse", new object[] { display }.Concat(displays).ToArray());
					break;
				case "RemoteCmdsRequest":
					yield return CnWireFormat.Encode("RemoteCmdsResponse", commands);
					break;
				case "RemoteCmd":
					yield return CnWireFormat.Encode("RemoteCmdFeedback", f[2] + " done");
					break;
			}
		}
	}
}
