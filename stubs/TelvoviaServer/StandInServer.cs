// Plain stand-in for the game's account server and match server, reached through the proxy setting.
// It reads the requests in Core's RSA/Base64 format, keeps what it learns in memory and answers from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using libNetTrans.ConnectLayer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using thrts3NetworkDLL.Telvovia;

namespace TelvoviaServer
{
	public class StandInServer
	{
		public class Account
		{
			public int Id;
			public string Name;
			public string Note = string.Empty;
			public string Situation = string.Empty;
		}

		public class Room
		{
			public int Id;
			public string Name, Mission, Owner, Addresses, State = "open", Players = string.Empty, Bombs = string.Empty;
			public string Map = string.Empty;
			public int Port, Key, ObserverMax, GameType, InroomPlayers, InroomObservers;
			public bool IsCoop, IsForBeginner, HasPass;
			public int? Winner;
			public List<string> Uids = new List<string>();
		}

		const string Success = "Success";
		static readonly Core core = Core.Instance;

		// Accounts by the hash of their serial; rooms by id; what was uploaded, by match id or file name.
		public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
		public readonly Dictionary<int, Room> Rooms = new Dictionary<int, Room>();
		public readonly Dictionary<int, byte[]> Replays = new Dictionary<int, byte[]>();
		public readonly Dictionary<string, byte[]> ErrorLogs = new Dictionary<string, byte[]>();
		public readonly List<TransTcpServer> Exchangers = new List<TransTcpServer>();

		int _nextAccountId = 1000000;
		int _nextRoomId = 1;
		WebApplication _app;

		public void Start(int port)
		{
			var builder = WebApplication.CreateSlimBuilder();
			builder.Logging.ClearProviders();
			builder.WebHost.UseUrls("http://127.0.0.1:" + port);
			_app = builder.Build();
			_app.Run(Serve);
			_app.StartAsync().GetAwaiter().GetResult();
		}

		// Blocks until the host is told to stop (Ctrl+C or SIGTERM), then stops.
		public void WaitForShutdown()
		{
			_app.Lifetime.ApplicationStopping.WaitHandle.WaitOne();
			Stop();
		}

		public void Stop()
		{
			_app.StopAsync().GetAwaiter().GetResult();
			lock (this)
			{
				Exchangers.ForEach(x => x.Stop());
			}
		}

		async Task Serve(HttpContext ctx)
		{
			var body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
			var name = Path.GetFileNameWithoutExtension(ctx.Request.Path.Value);
			string answer;
			try
			{
				lock (this)
				{
					answer = Answer(name, body.Split('|'), ctx.Connection.RemoteIpAddress);
				}
			}
			catch (Exception e)
			{
				answer = "ERROR : bad request " + e.Message;
			}
			await ctx.Response.WriteAsync(answer);
		}

		// Reads the fields of a request in the layouts that Account.cs and Match.cs write.
		class Fields
		{
			readonly byte[] _data;
			int _pos;

			public Fields(string b64) { _data = core.RsaDecrypt_b64(b64); }

			public string Fixed(int length)
			{
				var s = Encoding.UTF8.GetString(_data, _pos, length);
				_pos += length;
				return s;
			}

			public string Str2() { return Fixed(int.Parse(Fixed(2))); }
			public string Str3() { return Fixed(int.Parse(Fixed(3))); }
			public int Dec(int length) { return int.Parse(Fixed(length)); }
			public int Hex(int length) { return (int)Convert.ToUInt32(Fixed(length), 16); }

			// Random, match id, nick, serial hash and version: the head of most match requests.
			public int MatchHead()
			{
				Fixed(44);
				int id = Hex(8);
				Str2();
				Fixed(44);
				Str2();
				return id;
			}
		}

		string Answer(string name, string[] parts, IPAddress from)
		{
			var f = new Fields(parts[0]);
			Account account;
			Room room;
			switch (name)
			{
				case "issue_serial":
					f.Fixed(44);
					var nick = f.Str2();
					const string letters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
					var serial = string.Join("-", Enumerable.Range(0, 4).Select(_ =>
						new string(Enumerable.Range(0, 4).Select(__ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray())));
					Accounts[core.GetHash_b64(serial)] = new Account { Id = _nextAccountId++, Name = nick };
					return core.RsaEncrypt_b64(Encoding.UTF8.GetBytes(serial));
				case "activate_account":
				case "get_account_info":
				case "rename_account":
				case "set_account_note":
				case "set_account_situation":
					f.Fixed(44);
					if (!Accounts.TryGetValue(f.Fixed(44), out account))
					{
						return "ERROR : unknown account";
					}
					var accountName = f.Str2();
					f.Str2();
					return AnswerAccount(name, account, accountName, f, parts);
				case "submit_match":
					f.Fixed(44);
					room = new Room { Id = _nextRoomId++, Owner = f.Str2() };
					f.Fixed(44);
					f.Str2();
					room.Addresses = f.Str2();
					room.Port = f.Dec(5);
					room.Key = f.Hex(8);
					room.Name = f.Str2();
					room.HasPass = f.Str2().Length > 0;
					room.Mission = f.Str2();
					room.ObserverMax = f.Dec(2);
					room.IsCoop = f.Fixed(1) == "1";
					room.IsForBeginner = f.Fixed(1) == "1";
					f.Fixed(16);
					room.GameType = f.Hex(1);
					Rooms[room.Id] = room;
					return room.Id.ToString();
				case "fetch_lounges":
					return new XElement("lounges", Rooms.Values.Select(r => new XElement("lounge",
						new XElement("id", r.Id), new XElement("name", r.Name), new XElement("mission", r.Mission),
						new XElement("owner", r.Owner), new XElement("addresses", r.Addresses), new XElement("port", r.Port),
						new XElement("key", r.Key), new XElement("players", r.InroomPlayers), new XElement("observers", r.InroomObservers),
						new XElement("observer_max", r.ObserverMax), new XElement("pass", r.HasPass ? 1 : 0),
						new XElement("game_type", r.GameType), new XElement("state", r.State)))).ToString();
				case "check_reachable":
					f.Fixed(44);
					f.Str2();
					f.Fixed(44);
					f.Str2();
					return IsReachable(from, f.Dec(5)) ? Success : "ERROR : unreachable";
				case "start_exchanger":
					return StartExchanger();
				case "set_map":
					f.Fixed(44);
					f.Fixed(44);
					f.Str2();
					f.Str2();
					if (!Rooms.TryGetValue(f.Hex(8), out room))
					{
						return "ERROR : unknown match";
					}
					room.Map = f.Str2() + "/" + f.Str2();
					return Success;
				default:
					if (!Rooms.TryGetValue(f.MatchHead(), out room))
					{
						return "ERROR : unknown match";
					}
					return AnswerRoom(name, room, f, parts);
			}
		}

		string AnswerAccount(string name, Account account, string accountName, Fields f, string[] parts)
		{
			switch (name)
			{
				case "activate_account":
					account.Name = accountName;
					return Success;
				case "get_account_info":
					return new XElement("account",
						new XElement("name", account.Name), new XElement("id", account.Id),
						new XElement("num_match", 0), new XElement("num_win", 0),
						new XElement("rank", "stand-in"), new XElement("rate", 1500),
						new XElement("note", account.Note)).ToString();
				case "rename_account":
					account.Name = f.Str2();
					return Success;
				case "set_account_note":
					account.Note = parts.Length > 1 ? new Fields(parts[1]).Str3() : string.Empty;
					return Success;
				default:
					account.Situation = new Fields(parts[1]).Str3();
					return Success;
			}
		}

		string AnswerRoom(string name, Room room, Fields f, string[] parts)
		{
			switch (name)
			{
				case "set_inroom_count":
					room.InroomPlayers = f.Hex(1);
					room.InroomObservers = f.Hex(1);
					return Success;
				case "keepalive_match":
					return Success;
				case "go_select":
					room.State = "select";
					return Success;
				case "go_wait":
					room.State = "wait";
					return Success;
				case "lock_match":
					room.State = "locked";
					return room.Id.ToString();
				case "start_match":
					room.State = "started";
					room.Players = Encoding.UTF8.GetString(core.RsaDecrypt_b64(parts[1]));
					return room.Id.ToString();
				case "set_bombs":
					room.Bombs = Encoding.UTF8.GetString(core.RsaDecrypt_b64(parts[1]));
					return Success;
				case "report_match":
					room.Winner = f.Dec(2);
					room.Uids = parts.Skip(1).ToList();
					room.State = "reported";
					return Success;
				case "upload_replay":
					Replays[room.Id] = Convert.FromBase64String(parts[1]);
					return Success;
				case "upload_err":
					var fileName = f.Str2();
					var data = Convert.FromBase64String(parts[1]);
					if (core.ComputeHash_b64(data) != f.Fixed(44))
					{
						return "ERROR : hash mismatch";
					}
					ErrorLogs[fileName] = data;
					return Success;
				case "remove_match":
					Rooms.Remove(room.Id);
					return Success;
				default:
					return "ERROR : unknown request " + name;
			}
		}

		static bool IsReachable(IPAddress address, int port)
		{
			using (var tcp = new TcpClient(address.AddressFamily))
			{
				try
				{
					return tcp.ConnectAsync(address, port).Wait(2000);
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		// A relay for a session: a TransTcpServer on a free port with a random key.
		string StartExchanger()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			int key = RandomNumberGenerator.GetInt32(1, int.MaxValue);
			var relay = new TransTcpServer(37564, 8, 0, null, false) { Key = key };
			if (!relay.StartListening(port))
			{
				return "ERROR : exchanger failed";
			}
			Exchangers.Add(relay);
			return new XElement("exchanger", new XElement("host", "127.0.0.1"), new XElement("port", port),
				new XElement("key", key ^ core.VersionKey)).ToString();
		}
	}
}
