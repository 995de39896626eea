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
			Console.WriteLine("CSClient: " + string.Join(" ", args));
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
