/*
 * Exercises Account, Match and Core over HTTP against a StandInServer that the class fixture
 * starts once on a free loopback port and stops after the class's tests. Each test makes that
 * server the default proxy for WebRequest, so every request the client sends reaches it; pointing
 * the proxy at a port nothing listens on makes the server unreachable. The tests read the server's
 * Accounts, Rooms, Replays, ErrorLogs and Exchangers directly to see what the client sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using TelvoviaServer;
using thrts3NetworkDLL;
using thrts3NetworkDLL.Telvovia;
using Xunit;
using static tests.Helpers;

namespace tests
{
	public class StandInFixture : IDisposable
	{
		public readonly StandInServer Server = new StandInServer();
		/// <summary>
		/// The port comes from FreePort; Start gets it back parsed from Url.
		/// </summary>
		public readonly string Url = "http://127.0.0.1:" + FreePort();

		public StandInFixture()
		{
			Server.Start(new Uri(Url).Port);
		}

		public void Dispose() => Server.Stop();
	}

	// The account and lobby jobs, through Account and Match, against the stand-in server.
	public class TelvoviaTests : IClassFixture<StandInFixture>
	{
		readonly StandInServer server;
		readonly string url;
		readonly Account account = Account.Instance;
		readonly Match match = Match.Instance;
		readonly Core core = Core.Instance;

		public TelvoviaTests(StandInFixture fixture)
		{
			server = fixture.Server;
			url = fixture.Url;
			// Set again for each test because some tests point the proxy elsewhere, and the match
			// is reset so no room carries over from the previous test.
			WebRequest.DefaultWebProxy = new WebProxy(url);
			match.Reset();
		}

		// Signs up as a new player; returns the serial that the server issued.
		string SignUp(string nick)
		{
			core.SetNick(nick);
			// RequestNewSerial returns the serial encrypted with RSA in base64; Core decrypts it
			// and the bytes are UTF-8 text.
			var serial = Encoding.UTF8.GetString(core.RsaDecrypt_b64(account.RequestNewSerial()));
			Assert.NotNull(account.GetAccountInfo());
			return serial;
		}

		// The server is out of reach for one account info fetch, which leaves no account info.
		void AccountInfoFetchFails()
		{
			// A proxy on a port that nothing listens on makes the request fail.
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort());
			Assert.Null(account.GetAccountInfo());
			WebRequest.DefaultWebProxy = new WebProxy(url);
		}

		StandInServer.Room Register()
		{
			// Port 7000, key 0x1234, a name, a mission, the text "pass", an observer maximum of 2
			// and coop on; the room is then found on the server by the MatchID it assigned.
			Assert.True(match.RegisterMatch(7000, 0x1234, "room of the test", "mission of the test", "pass", 2, true));
			return server.Rooms[match.MatchID];
		}

		[Fact]
		public void SignUpHoldsTheIssuedSerial()
		{
			// With no serial held, RequestNewSerial has one issued and Core keeps it; the server
			// files the account under Core's hash.
			core.SetSerial(null);
			core.SetNick("newcomer");
			account.RequestNewSerial();
			Assert.True(core.HasSerial());
			Assert.Equal("newcomer", server.Accounts[core.GetHash_b64()].Name);
		}

		[Fact]
		public void ActivatesOnlyAKnownSerial()
		{
			var serial = SignUp("first");
			core.SetSerial(null);
			// Activating the first player's serial under another nick renames that account on the
			// server.
			Assert.True(account.ActivateAccount("second", serial));
			Assert.True(core.IsAuthed());
			Assert.Equal("second", server.Accounts[core.GetHash_b64(serial)].Name);
			Assert.True(account.AuthAccount());

			// A well-formed but unknown serial is refused with an ERROR message, and the failure
			// also clears the authed state; a malformed serial is refused too.
			Assert.False(account.ActivateAccount("second", "ZZZZ-ZZZZ-ZZZZ-ZZZZ"));
			Assert.StartsWith("ERROR", account.Error);
			Assert.False(core.IsAuthed());
			Assert.False(account.ActivateAccount("second", "not a serial"));
		}

		[Fact]
		public void ReadsTheAccount()
		{
			var serial = SignUp("reader");
			var info = account.GetAccountInfo();
			Assert.Equal("reader", info.Element("name").Value);
			Assert.Equal(new[] { "name", "id", "num_match", "num_win", "rank", "rate", "note" }, info.Elements().Select(e => e.Name.LocalName));
			int id = int.Parse(info.Element("id").Value);
			// Ids issued by the server start at 1000000, and reading the account sets
			// Thrts3Networking's SelfUid to it.
			Assert.True(id >= 1000000);
			Assert.True(core.IsAuthed());
			Assert.Equal(id, Thrts3Networking.Instance.SelfUid);

			AccountInfoFetchFails();
			Assert.True(account.ActivateAccount("reader", serial));
			// After a failed fetch, activation still succeeds but SelfUid is left at 0.
			Assert.Equal(0, Thrts3Networking.Instance.SelfUid);
		}

		[Fact]
		public void UnknownAccountIsNotSignedIn()
		{
			core.SetSerial("ZZZZ-ZZZZ-ZZZZ-ZZZZ");
			Assert.Null(account.GetAccountInfo());
			Assert.False(core.IsAuthed());
			Assert.Equal(0, Thrts3Networking.Instance.SelfUid);
		}

		[Fact]
		public void RenamesUpTo32Bytes()
		{
			var serial = SignUp("old name");
			Assert.Equal("new name", account.SetName("new name"));
			Assert.Equal("new name", server.Accounts[core.GetHash_b64(serial)].Name);
			// 33 bytes exceed the 32-byte limit: the current name comes back and Error says why.
			Assert.Equal("new name", account.SetName(new string('x', 33)));
			Assert.Equal("Arg. too long", account.Error);
			AccountInfoFetchFails();
			// Renaming still works when the account info fetch before it failed.
			Assert.Equal("later name", account.SetName("later name"));
		}

		[Fact]
		public void KeepsTheNoteAndTheSituation()
		{
			var serial = SignUp("noted");
			Assert.True(account.SetAccountNote("a note of the player"));
			Assert.Equal("a note of the player", account.GetAccountNote());
			Assert.Equal("a note of the player", server.Accounts[core.GetHash_b64(serial)].Note);
			Assert.True(account.SetAccountSituation("in the lobby"));
			Assert.Equal("in the lobby", server.Accounts[core.GetHash_b64(serial)].Situation);
			// An empty situation is refused.
			Assert.False(account.SetAccountSituation(""));
			AccountInfoFetchFails();
			Assert.True(account.SetAccountNote("a later note"));
			Assert.Equal("a later note", server.Accounts[core.GetHash_b64(serial)].Note);
		}

		[Fact]
		public void RegistersAndListsARoom()
		{
			SignUp("owner");
			var room = Register();
			// The request is over 245 bytes: it went as several RSA blocks.
			Assert.Equal(("room of the test", "mission of the test", 7000, 0x1234, 2, true), (room.Name, room.Mission, room.Port, room.Key, room.ObserverMax, room.IsCoop));
			// Addresses is a comma-separated list that includes localhost.
			Assert.Contains("localhost,", room.Addresses);
			// The lounge list is XML with one lounge element per room, found here by its id.
			var lounge = XElement.Parse(match.GetLoungeXml()).Elements("lounge").Single(l => l.Element("id").Value == match.MatchID.ToString());
			Assert.Equal("room of the test", lounge.Element("name").Value);
			Assert.Equal("7000", lounge.Element("port").Value);
		}

		[Fact]
		public void KeepsTheRoomUp()
		{
			SignUp("keeper");
			// Keepalive before any room is registered fails.
			Assert.StartsWith("ERROR", match.Keepalive());
			var room = Register();
			Assert.Equal("Success", match.SetInroomPlayerCount(3, 1));
			Assert.Equal((3, 1), (room.InroomPlayers, room.InroomObservers));
			Assert.Equal("Success", match.Keepalive());
			Assert.Equal("Success", match.TransSelect());
			Assert.Equal("select", room.State);
			Assert.Equal("Success", match.TransWait());
			Assert.Equal("wait", room.State);
		}

		[Fact]
		public void PlaysAMatch()
		{
			SignUp("player");
			var room = Register();
			Assert.Equal(room.Id.ToString(), match.LockMatch());
			var players = new[] { new Match.Player(1000123, 1, 0, "red"), new Match.Player(5, 2, 1, null, true) };
			Assert.Equal(room.Id.ToString(), match.StartMatch(players));
			// The first player's uid 1000123 appears as 000f42bb, and names carry a two-digit
			// length prefix, as in 03red; a null colour is written as None.
			Assert.Equal("000f42bb" + "00" + "01" + "03red" + "00000001" + "01" + "02" + "04None", room.Players);
			var bombs = new Dictionary<int, Tuple<int, string[]>> { { 1, Tuple.Create(1000123, new[] { "fire" }) } };
			Assert.Equal("Success", match.SetBombs(bombs));
			// Bombs use the same form: the owner uid in hex, then each bomb name with its length.
			Assert.Equal("000f42bb" + "04fire", room.Bombs);
			Assert.Equal("ERROR : bombs is null", match.SetBombs(new Dictionary<int, Tuple<int, string[]>> { { 1, Tuple.Create(1, (string[])null) } }));
			// A null bomb list gives an error string, while a null dictionary throws.
			Assert.Throws<ArgumentException>(() => match.SetBombs(null));
			Assert.Equal("Success", match.SetMap("kind", "name"));
			Assert.Equal("kind/name", room.Map);
			Assert.Equal("ERROR : argument is null", match.SetMap(null, "name"));
		}

		[Fact]
		public void ReportsTheMatchWithItsPlayers()
		{
			SignUp("reporter");
			var room = Register();
			match.AddPlayer(match.ComputeUid("red", 1));
			match.AddPlayer(match.ComputeUid("nick", core.GetHash_b64(), "blue", 2));
			// The empty uid is not added, so two remain.
			match.AddPlayer("");
			Assert.Equal(2, match.GetPlayerUidCount());
			Assert.Equal("Success", match.ReportMatch(1));
			Assert.Equal(1, room.Winner);
			Assert.Equal(2, room.Uids.Count);
			// Each uid is RSA-encrypted base64; decrypted, it ends with the number passed to
			// ComputeUid and the length-prefixed colour.
			var decoded = room.Uids.Select(uid => Encoding.UTF8.GetString(core.RsaDecrypt_b64(uid))).ToList();
			Assert.Contains(decoded, d => d.EndsWith("1" + "03red"));
			Assert.Contains(decoded, d => d.EndsWith("2" + "04blue"));
			Assert.True(match.ClearUids());
			Assert.Equal(0, match.GetPlayerUidCount());
		}

		[Fact]
		public void UploadsReplaysAndErrorLogs()
		{
			SignUp("uploader");
			var room = Register();
			Assert.True(match.UploadReplay(new byte[] { 1, 2, 3 }));
			Assert.Equal(new byte[] { 1, 2, 3 }, server.Replays[room.Id]);
			var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "error.log");
			File.WriteAllText(path, "an error");
			Assert.True(match.uploadErr(path));
			// An uploaded file is stored under the room id, an underscore and its file name; raw
			// bytes keep the name they were given.
			Assert.Equal("an error", Encoding.UTF8.GetString(server.ErrorLogs[room.Id + "_error.log"]));
			Assert.True(match.uploadErr("dump", new byte[] { 9 }));
			Assert.Equal(new byte[] { 9 }, server.ErrorLogs["dump"]);
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + FreePort());
			// With the server out of reach, UploadReplay returns false rather than throwing.
			Assert.False(match.UploadReplay(new byte[] { 4 }));
		}

		[Fact]
		public void ChecksWhetherAPortIsReachable()
		{
			SignUp("checker");
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// True while the listener is open on the port, false once it has stopped.
			Assert.True(match.CheckReachable(port));
			listener.Stop();
			Assert.False(match.CheckReachable(port));
		}

		[Fact]
		public void ClosesTheRoom()
		{
			SignUp("closer");
			var room = Register();
			match.AddPlayer("uid");
			Assert.Equal("Success", match.CloseMatch());
			Assert.False(server.Rooms.ContainsKey(room.Id));
			Assert.DoesNotContain("<id>" + room.Id + "</id>", match.GetLoungeXml());
			match.Reset();
			Assert.Equal(0, match.MatchID);
			Assert.Equal(0, match.GetPlayerUidCount());
		}

		[Fact]
		public void HostsThroughTheExchanger()
		{
			SignUp("joiner");
			var net = Thrts3Networking.Instance;
			// Port 0 and the server URL make the example host through the server's exchanger; its
			// started line gives the exchanger's host, port and key.
			using var host = new Example("host", 0, url);
			var started = host.Started();
			var relay = server.Exchangers.Last();
			// Field 4 of the started line is the key, equal to that of the newest exchanger on the
			// server.
			Assert.Equal(relay.Key.ToString(), started[4]);
			// Joining through the exchanger needs its key as ConnectKey.
			net.ConnectKey = relay.Key;
			try
			{
				bool init = false;
				net.OnInit = data => init = true;
				Assert.True(net.Start(int.Parse(started[2]), started[1]));
				Assert.True(Play(() => init));
				Assert.True(host.Printed("OnInitRequest " + net.SelfUid + " "));
			}
			finally
			{
				// In finally, so the shared singleton is stopped and reset even when an assertion
				// fails.
				net.Stop();
				net.Reset();
			}
		}
	}
}
