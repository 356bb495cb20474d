// The library's one short example: hosts or joins a lockstep session as the game does, and plays a few frames
// of chat inputs. With SERVER (the stand-in's http://127.0.0.1:N) it also signs up and uses the lobby.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using thrts3NetworkDLL;
using thrts3NetworkDLL.Network;
using thrts3NetworkDLL.Telvovia;

static class Program
{
	const int Frames = 30;

	/// <summary>
	/// Returns 2 on bad arguments, 1 when Start fails and 0 after the frame loop ends.
	/// </summary>
	static int Main(string[] args)
	{
		// Hosting needs "host PORT", while joining needs "join HOST PORT". Anything else,
		// including "host" alone, prints the usage.
		bool isHost = args.Length >= 2 && args[0] == "host";
		if (!isHost && !(args.Length >= 3 && args[0] == "join"))
		{
			Console.WriteLine("usage: example host PORT [SERVER] | example join HOST PORT [SERVER]");
			return 2;
		}
		string host = isHost ? null : args[1];
		int port = int.Parse(args[isHost ? 1 : 2]);
		string server = args.Length > (isHost ? 2 : 3) ? args[isHost ? 2 : 3] : null;
		string name = isHost ? "host" : "join";

		if (server != null)
		{
			var account = Account.Instance;
			var match = Match.Instance;
			// Sets the process-wide default proxy that WebRequest uses, pointing it at SERVER.
			WebRequest.DefaultWebProxy = new WebProxy(server);
			Core.Instance.SetNick(name);
			account.RequestNewSerial();
			Console.WriteLine("signed up: " + Core.Instance.HasSerial());
			Console.WriteLine("account: " + account.GetAccountInfo());
			if (!isHost)
			{
				var lounges = match.GetLoungeXml();
				Console.WriteLine("lounge: " + lounges);
				// A relay takes only its key: the joiner takes it from the room on that port.
				var room = XElement.Parse(lounges).Elements("lounge").LastOrDefault(l => (int)l.Element("port") == port);
				if (room != null)
				{
					Thrts3Networking.Instance.ConnectKey = (int)room.Element("key");
				}
			}
		}

		var net = Thrts3Networking.Instance;
		bool playing = false;
		net.GetInitRequestData = () => Encoding.UTF8.GetBytes("request of " + name);
		net.OnInitRequest = (id, data) =>
		{
			Console.WriteLine("OnInitRequest " + id + " " + Encoding.UTF8.GetString(data));
			return true;
		};
		net.GetInitData = () => Encoding.UTF8.GetBytes("init of " + name);
		net.OnInit = data => Console.WriteLine("OnInit " + Encoding.UTF8.GetString(data) + " delay " + net.Delay);
		net.OnConnect = () => Console.WriteLine("OnConnect");
		net.OnAddClient = (id, ip) =>
		{
			Console.WriteLine("OnAddClient " + id + " " + ip);
			// The host starts playing when any other client is added. A joiner starts only when
			// its own id is added. The |= keeps playing true once it has been set.
			playing |= isHost != (id == net.SelfUid);
		};
		net.OnRemoveClient = id => Console.WriteLine("OnRemoveClient " + id);
		net.OnTimeoutClients = ids => Console.WriteLine("OnTimeoutClients " + string.Join(",", ids));
		net.OnResumeTimeout = () => Console.WriteLine("OnResumeTimeout");
		net.OnQuit = () => Console.WriteLine("OnQuit");
		net.OnDisconnect = () => Console.WriteLine("OnDisconnect");
		net.MaxClient = 4;

		if (!net.Start(port, host, isHost))
		{
			Console.WriteLine("Start failed: " + net.ErrorStr);
			return 1;
		}
		Console.WriteLine("started " + net.Hostname + ":" + net.Port + " key " + net.ConnectKey + " id " + net.SelfUid);
		if (server != null && isHost)
		{
			Console.WriteLine("register: " + Match.Instance.RegisterMatch(net.Port, net.ConnectKey, "example room", "example mission")
				+ " match " + Match.Instance.MatchID);
		}

		// frame advances only when a chat input is sent, so the loop sends up to Frames inputs and
		// ends early only when Update returns false.
		for (int frame = 0; frame < Frames; )
		{
			if (playing)
			{
				var chat = new InputPayload();
				chat.PayloadType = InputPayload.InputPayloadType.ChatInput;
				// The text is encoded with UTF-16 (Encoding.Unicode), matching the decoding used
				// for printing below.
				chat.InputData = Encoding.Unicode.GetBytes(name + " " + net.SelfUid + " frame " + frame++);
				net.AddSendInput(chat);
			}
			net.Send();
			if (!net.Update(true, true))
			{
				break;
			}
			// Received inputs are only read once this side is playing; before that an empty list
			// skips the printing.
			var inputs = playing ? net.GetReceivedParam().Inputs : new List<InputPayload>();
			if (inputs.Any())
			{
				Console.WriteLine("frame " + InputPayload.DefaultFrameNum + ":");
			}
			foreach (var p in inputs)
			{
				Console.WriteLine("  player " + p.PlayerId + " " + p.PayloadType + " " + Encoding.Unicode.GetString(p.InputData));
			}
			// Integer division: an Fps of 60 would sleep 16 ms per pass.
			Thread.Sleep(1000 / Thrts3Networking.Fps);
		}
		net.Stop();

		// Only the host that registered the room reports and closes it, after the session has
		// stopped.
		if (server != null && isHost)
		{
			Console.WriteLine("report: " + Match.Instance.ReportMatch(0));
			Console.WriteLine("close: " + Match.Instance.CloseMatch());
		}
		return 0;
	}
}
