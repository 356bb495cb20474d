/*
 * Checks Thrts3Networking.ReadConfig against a netConfig.txt written fresh for each case, and
 * GetLocalIPv4 against the machine's own IPv4 addresses. Each test works in a new temporary
 * working directory, so the config file it writes goes there; Dispose restores the directory and
 * resets the shared singleton.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using thrts3NetworkDLL;
using Xunit;

namespace tests
{
	public class ConfigTests : IDisposable
	{
		readonly Thrts3Networking net = Thrts3Networking.Instance;
		readonly string cwd = Environment.CurrentDirectory;

		public ConfigTests()
		{
			Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = cwd;
			net.Reset();
		}

		bool Read(string line, bool isServer)
		{
			File.WriteAllText("netConfig.txt", line + "\n");
			return net.ReadConfig(isServer);
		}

		[Fact]
		public void ReadsHostAndPortOrPortAlone()
		{
			// A host:port line sets both Hostname and Port.
			Assert.True(Read("game.example:4567", false));
			Assert.Equal(("game.example", 4567), (net.Hostname, net.Port));
			net.Reset();
			Assert.True(Read("7000", true));
			Assert.Equal(7000, net.Port);
			Assert.True(net.IsHost);
			net.Reset();
			// A bare port is accepted only when reading as server: the same line "7000" read as a
			// client returns false, while malformed lines throw instead.
			Assert.False(Read("7000", false));
			Assert.Throws<Exception>(() => Read("a:1:2", false));
			Assert.Throws<Exception>(() => Read("host:port", false));
			Assert.Throws<Exception>(() => Read("seven", true));
		}

		[Fact]
		public void ListsOwnAddresses()
		{
			var ips = net.GetLocalIPv4();
			Assert.Contains("localhost", ips);
			foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(a => a.AddressFamily == AddressFamily.InterNetwork))
			{
				Assert.Contains(ip.ToString(), ips);
			}
		}
	}
}
