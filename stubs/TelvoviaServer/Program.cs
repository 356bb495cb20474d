// Plain stand-in for the game's account server and match server: serves both on 127.0.0.1:PORT until stopped.
using System;

namespace TelvoviaServer
{
	static class Program
	{
		static int Main(string[] args)
		{
			int port;
			if (args.Length < 1 || !int.TryParse(args[0], out port))
			{
				Console.WriteLine("usage: TelvoviaServer PORT");
				return 2;
			}
			// The exchanger's relays listen where the stand-in does.
			Environment.SetEnvironmentVariable("NETTRANS_LISTEN_ADDRESS", "127.0.0.1");
			var server = new StandInServer();
			server.Start(port);
			Console.WriteLine("stand-in account and match server on 127.0.0.1:" + port + " (proxy http://127.0.0.1:" + port + ")");
			server.WaitForShutdown();
			return 0;
		}
	}
}
