/*
 * Runs real sessions between the Thrts3Networking singleton in this process and example.dll
 * processes over loopback, checking the order of callbacks, that both peers see the same inputs in
 * the same frames, what the host may control, how a stalled peer holds play, logging and raw data.
 * The constructor hooks every callback to append its name and arguments to calls, so a test plays
 * frames with Play and then asserts on that list; Dispose stops and resets the singleton so the
 * next test starts from a clean session on a new port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using libNetTrans.ConnectLayer;
using thrts3NetworkDLL;
using thrts3NetworkDLL.Network;
using Xunit;
using static tests.Helpers;

namespace tests
{
	// Sessions between this process and a process of the example, on loopback.
	public class SessionTests : IDisposable
	{
		readonly Thrts3Networking net = Thrts3Networking.Instance;
		readonly int port = FreePort();
		readonly List<string> calls = new List<string>();
		/// <summary>
		/// The init data as raw bytes, to compare byte for byte with what was sent.
		/// </summary>
		readonly List<byte[]> inits = new List<byte[]>();

		public SessionTests()
		{
			net.OnConnect = () => calls.Add("OnConnect");
			net.GetInitRequestData = () => Utf8("request of test");
			// Every init request is accepted unless a test replaces this handler.
			net.OnInitRequest = (id, data) => { calls.Add("OnInitRequest " + id + " " + Utf8(data)); return true; };
			net.GetInitData = () => Utf8("init of test");
			net.OnInit = data => { calls.Add("OnInit " + Utf8(data)); inits.Add(data); };
			net.OnAddClient = (id, ip) => calls.Add("OnAddClient " + id + " " + ip);
			net.OnRemoveClient = id => calls.Add("OnRemoveClient " + id);
			net.OnTimeoutClients = ids => calls.Add("OnTimeoutClients " + string.Join(",", ids));
			net.OnResumeTimeout = () => calls.Add("OnResumeTimeout");
			net.OnQuit = () => calls.Add("OnQuit");
			net.OnDisconnect = () => calls.Add("OnDisconnect");
		}

		public void Dispose()
		{
			net.Stop();
			net.Reset();
		}

		bool Called(string call) => calls.Contains(call);

		// Hosts a session and plays until the example's joiner is in it; returns the joiner's id.
		int HostWithJoiner(Example joiner)
		{
			Assert.True(net.Start(port, null, true));
			// Field 6 of the joiner's started line is its id.
			int id = int.Parse(joiner.Started()[6]);
			Assert.True(Play(() => Called("OnAddClient " + id + " 127.0.0.1")), string.Join("\n", calls));
			return id;
		}

		[Fact]
		public void HostJoinsItsOwnSessionFirstAndInitsItself()
		{
			Assert.True(net.Start(port, null, true));
			// Four callbacks are expected: the host joins its own session as its first client and
			// answers its own init request.
			Assert.True(Play(() => calls.Count >= 4));
			int self = net.SelfUid;
			Assert.Equal(new[] { "OnConnect", "OnInitRequest " + self + " request of test", "OnInit init of test",
				"OnAddClient " + self + " 127.0.0.1" }, calls);
			Assert.Equal(Utf8("init of test"), inits.Single());
			Assert.True(net.IsHost);
			Assert.Equal(self, net.HostUid);
			Assert.True(net.IsListeningClients());
		}

		[Fact]
		public void JoinerGetsTheHostsInitAndDelay()
		{
			using var host = new Example("host", port);
			Assert.True(Helpers.WaitFor(() => host.Lines.Any(l => l.StartsWith("OnAddClient"))));
			net.Delay = 3;
			Assert.True(net.Start(port, "localhost"));
			Assert.True(Play(() => calls.Any(c => c.StartsWith("OnAddClient"))), string.Join("\n", calls));
			int self = net.SelfUid;
			Assert.Equal(new[] { "OnConnect", "OnInit init of host", "OnAddClient " + self + " 127.0.0.1" }, calls);
			Assert.Equal(Utf8("init of host"), inits.Single());
			// The Delay of 3 set before starting is replaced by the host's value of 1 once the
			// session is joined.
			Assert.Equal(1, net.Delay);
			Assert.True(net.IsConnToServer());
			Assert.False(net.IsHost);
			// A joiner may not detach anyone, not even the host, so the call returns false.
			Assert.False(net.DetachClient(net.HostUid));
			Assert.True(host.Printed("OnInitRequest " + self + " request of test"));
			Assert.True(host.Printed("OnAddClient " + self + " 127.0.0.1"));
		}

		[Fact]
		public void RefusedInitRequestDetachesTheJoiner()
		{
			// Only the host's own request is accepted, so the joiner's request is refused.
			net.OnInitRequest = (id, data) => id == net.SelfUid;
			using var joiner = new Example("join", "127.0.0.1", port);
			Assert.True(net.Start(port, null, true));
			int id = int.Parse(joiner.Started()[6]);
			Assert.True(Play(() => Called("OnRemoveClient " + id)));
			Assert.True(joiner.Printed("OnDisconnect"));
			Assert.DoesNotContain("OnAddClient " + id + " 127.0.0.1", calls);
		}

		[Fact]
		public void PeersGetTheSameInputsInTheSameFrames()
		{
			using var joiner = new Example("join", "127.0.0.1", port);
			int id = HostWithJoiner(joiner);
			var seen = new List<string>();
			int frame = 0;
			Assert.True(Play(() =>
			{
				var inputs = net.GetReceivedParam().Inputs;
				// Internal command inputs never reach the received parameter that the game reads.
				Assert.DoesNotContain(inputs, p => p.PayloadType == InputPayload.InputPayloadType.NetworkInternalCommandInput);
				if (inputs.Any())
				{
					// Each frame with inputs gets a header line in the same text as the joiner
					// prints, so the two transcripts can be compared line for line.
					seen.Add("frame " + InputPayload.DefaultFrameNum + ":");
				}
				seen.AddRange(inputs.Select(p => "  player " + p.PlayerId + " " + p.PayloadType + " " + ((ChatInputPayload)p).Message));
				return Called("OnRemoveClient " + id);
			}, 20000, () =>
			{
				var param = new InputParameter();
				param.AppendInput(new ChatInputPayload { Message = "テスト frame " + frame++ });
				net.AddSendParam(param);
			}));

			// The joiner's transcript starts at its first frame header and keeps only frame
			// headers and input lines, dropping its callback lines.
			var theirs = joiner.Lines.SkipWhile(l => !l.StartsWith("frame ")).Where(l => l.StartsWith("frame ") || l.StartsWith("  ")).ToList();
			Assert.True(theirs.Count > 30, string.Join("\n", joiner.Lines));
			// The joiner joined after the host's first frames, so its transcript must be one
			// unbroken slice of the host's, starting where its first header appears.
			int start = seen.IndexOf(theirs[0]);
			Assert.True(start >= 0);
			Assert.Equal(theirs, seen.Skip(start).Take(theirs.Count));
			// Frame 10 carries inputs from both sides: the joiner's own chat and the host's chat,
			// each under its sender's id.
			Assert.Contains("  player " + id + " ChatInput join " + id + " frame 10", theirs);
			Assert.Contains("  player " + net.SelfUid + " ChatInput テスト frame 10", theirs);
			var inputLines = seen.Where(l => l.StartsWith("  ")).ToList();
			// No input line appears twice, so no input was delivered in two frames.
			Assert.Equal(inputLines.Count, inputLines.Distinct().Count());
		}

		[Fact]
		public void HostLimitsWhoJoins()
		{
			// Each case uses a fresh port and a fresh host; the joiner starts with plain
			// arguments, so it must fail to start and exit.
			void Refused(Action setUp)
			{
				int hostPort = FreePort();
				setUp();
				Assert.True(net.Start(hostPort, null, true));
				Assert.True(Play(() => net.HostUid == net.SelfUid));
				using var joiner = new Example("join", "127.0.0.1", hostPort);
				Assert.True(joiner.Exited());
				Assert.StartsWith("Start failed", joiner.Lines.Last());
				net.Stop();
			}
			// A maximum of 1 leaves room only for the host; the connect key and the auth key are
			// settings the joiner is not given.
			Refused(() => net.MaxClient = 1);
			Refused(() => net.ConnectKey = 77);
			Refused(() => net.SetAuthKey(new byte[] { 1, 2, 3 }));
		}

		[Fact]
		public void HostControlsTheSession()
		{
			using var joiner = new Example("join", "127.0.0.1", port);
			int id = HostWithJoiner(joiner);
			Assert.True(net.SetTimeout(1234));
			Assert.Equal(1234, net.GetTimeout());
			// A forced resync must not stop frames from reaching the joiner.
			net.ForceResync();
			Assert.True(Play(() => joiner.Lines.Count(l => l.StartsWith("frame ")) > 3));
			Assert.True(net.DetachClient(id));
			Assert.True(Play(() => Called("OnRemoveClient " + id)));
			Assert.True(joiner.Printed("OnDisconnect"));
			// Being detached gives the joiner OnDisconnect without OnQuit, unlike the host leaving
			// in LeavingIsToldToThePeers.
			Assert.DoesNotContain("OnQuit", joiner.Lines);
		}

		[Fact]
		public void StalledPeerHoldsTheFramesUntilItComesBack()
		{
			using var joiner = new Example("join", "127.0.0.1", port);
			int id = HostWithJoiner(joiner);
			// With a 300 ms timeout, freezing the joiner by signal soon marks it as timed out.
			net.SetTimeout(300);
			Assert.True(Play(() => joiner.Lines.Count(l => l.StartsWith("frame ")) > 2));
			joiner.Signal("STOP");
			Assert.True(Play(() => Called("OnTimeoutClients " + id)));
			Assert.Equal(new List<int> { id }, net.GetTimeouteClientIDs());
			int frame = InputPayload.DefaultFrameNum;
			for (int i = 0; i < 10; i++)
			{
				net.Send();
				// While a peer is stalled, Update without waiting still returns true but delivers
				// no inputs, and InputPayload.DefaultFrameNum does not advance.
				Assert.True(net.Update(true, false));
				Assert.Empty(net.GetReceivedParam().Inputs);
				Thread.Sleep(20);
			}
			Assert.Equal(frame, InputPayload.DefaultFrameNum);
			int resumed = -1;
			net.OnResumeTimeout = () => resumed = InputPayload.DefaultFrameNum;
			joiner.Signal("CONT");
			Assert.True(Play(() => resumed >= 0));
			// Play resumes at the same frame at which it stopped.
			Assert.Equal(frame, resumed);
			Assert.Empty(net.GetTimeouteClientIDs());
		}

		[Fact]
		public void KnowsThePeersAndTheirTimes()
		{
			// Turned on so the benchmark tables fill, and off again once both peers have a
			// round-trip time.
			net.IsEnableBenchmark = true;
			using var joiner = new Example("join", "127.0.0.1", port);
			int id = HostWithJoiner(joiner);
			int self = net.SelfUid;
			Assert.True(Play(() => net.RoundTripTimeWithUid.Count == 2 && net.BenchMarkWithUid.ContainsKey(self)));
			net.IsEnableBenchmark = false;
			Assert.Equal(new[] { id, self }.OrderBy(x => x), net.GetClientIDs().OrderBy(x => x));
			// GetClients maps each id to an IPv4 address held as a long, which IPAddress(long)
			// turns back into text.
			Assert.All(net.GetClients().Values, ip => Assert.Equal("127.0.0.1", new IPAddress(ip).ToString()));
			Assert.Contains(id + " : 127.0.0.1", net.GetClientAsString());
			Assert.True(net.RoundTripTimeWithUid.ContainsKey(id));
			Assert.True(net.ComputationTimeWithUid.ContainsKey(self));
			Assert.True(net.Rtt >= 0 && net.ComputeTime >= 0);
			// Non-zero values are put in first, so clearing visibly zeroes both compute time and
			// RTT.
			net.BenchMarkWithUid[self].Set(40, 20);
			net.ClearBenchMark();
			Assert.Equal(0, net.BenchMarkWithUid[self].ComputeTime);
			Assert.Equal(0, net.BenchMarkWithUid[self].Rtt);
		}

		[Fact]
		public void LeavingIsToldToThePeers()
		{
			using (var first = new Example("join", "127.0.0.1", port))
			{
				int id = HostWithJoiner(first);
				// The joiner leaves on its own; the host waits up to 15 s to see it removed.
				Assert.True(Play(() => Called("OnRemoveClient " + id), 15000));
			}
			using var second = new Example("join", "127.0.0.1", port);
			int secondId = int.Parse(second.Started()[6]);
			Assert.True(Play(() => Called("OnAddClient " + secondId + " 127.0.0.1")));
			// StopIfHost ends the session for everyone: the remaining joiner gets OnQuit and then
			// OnDisconnect, and the host's flag, host id, OnQuit handler and client list are
			// cleared.
			net.StopIfHost();
			Assert.True(second.Printed("OnQuit"));
			Assert.True(second.Printed("OnDisconnect"));
			Assert.False(net.IsHost);
			Assert.Equal(-1, net.HostUid);
			Assert.Null(net.OnQuit);
			Assert.Empty(net.GetClients());
		}

		[Fact]
		public void WritesTheSessionLogs()
		{
			var cwd = Environment.CurrentDirectory;
			Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
			try
			{
				// Both log switches on, inside a temporary working directory, so the log folder it
				// creates stays out of the real one.
				net.LogGamenetwork = true;
				net.LogReceiveWait = true;
				Assert.True(net.Start(port, null, true));
				Assert.True(Play(() => Called("OnAddClient " + net.SelfUid + " 127.0.0.1")));
				net.WriteLogLine("test", "a line of the test");
				net.FlushLog();
				// Each pattern must match exactly one file in the log folder.
				string Log(string pattern) => File.ReadAllText(Directory.GetFiles("log", pattern).Single());
				Assert.Contains("a line of the test", Log("thrts3Networking_*.log"));
				Assert.Contains("HestName : localhost", Log("WaitReceives_*.log"));
				// Every input of a frame, in hex: the init request carries the command id 267242400 (A0 CB ED 0F).
				Assert.Contains("A0CBED0F", Log("InputDump_*.log"));
			}
			finally
			{
				net.LogGamenetwork = false;
				net.LogReceiveWait = false;
				Environment.CurrentDirectory = cwd;
			}
		}

		[Fact]
		public void RawDataComesBackAsSent()
		{
			Assert.True(net.Start(port, null, true));
			Assert.True(net.SendData(TransType.Tcp, new byte[] { 7, 8, 9 }));
			// Data sent with SendData comes back through GetReceivedData in the host's own
			// session.
			Assert.True(Play(() => net.GetReceivedData().Any(d => d.SequenceEqual(new byte[] { 7, 8, 9 }))));
		}
	}
}
