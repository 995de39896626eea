// Stand-in for the streaming client CSClient.exe, a renderer: prints the arguments that WelraRex
// starts it with (peer address, port, token, protocol, log level) and runs until it is ended.
using System;
using System.Threading;

namespace CSClient
{
	static class Program
	{
		static void Main(string[] args)
		{
			Console.WriteLine("CSClient: peer={0} port={1} token={2} protocol={3} loglevel={4}", args);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
