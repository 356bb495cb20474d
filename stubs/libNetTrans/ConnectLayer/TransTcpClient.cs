// Stand-in for libNetTrans (the transport library of thrts3NetworkDLL): a small working replacement over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace libNetTrans.ConnectLayer
{
	/// <summary>
	/// One client of a TransTcpServer. A socket thread reads the server's messages; the callbacks are raised
	/// from Packer.Update on the caller's thread.
	/// </summary>
	public class TransTcpClient
	{
		private class Note
		{
			public Msg Type;
			public int Id;
			public long Address;
			public List<int> Ids;
			public List<byte[]> Frame;
		}

		public Action<int> OnAddClient;
		public Action<int> OnRemoveClient;
		public Action<TransTcpClient> OnConnect;
		public Action<TransTcpClient> OnDisconnect;
		public Action<List<int>> OnTimeoutClients;
		public Action OnResumeTimeout;
		public Action OnQuitServer;

		public int Delay { get; set; }
		public int Key { get; set; }
		public byte[] AuthData { get; set; }
		public byte[] ReconectionKey { get; set; }
		public ClientState State { get; private set; }
		public int Id { get; private set; }

		internal int MaxClients;
		internal int TimeoutMilliSec;

		private readonly string _host;
		private readonly int _port;
		private int _askedId;
		private Link _link;
		private readonly Queue<Note> _inbox = new Queue<Note>();
		private readonly Dictionary<int, long> _clients = new Dictionary<int, long>();
		private List<int> _timeoutIds = new List<int>();
		private Dictionary<int, int> _rtt = new Dictionary<int, int>();

		public TransTcpClient(string host, int port)
		{
			_host = host;
			_port = port;
			Delay = 1;
			State = ClientState.Stop;
		}

		public void SetId(int id)
		{
			_askedId = id;
		}

		/// <summary>
		/// Connects and returns once the server has accepted (true) or refused this client, or could not be reached.
		/// </summary>
		public bool Start()
		{
			State = ClientState.Connecting;
			var tcp = new TcpClient(AddressFamily.InterNetwork);
			try
			{
				tcp.Connect(_host, _port);
				tcp.ReceiveTimeout = 10000;
				_link = new Link(tcp);
				_link.Send(Msg.Hello, w =>
				{
					w.Write(_askedId);
					w.Write(Key);
					Link.WriteBytes(w, AuthData);
				});
				var r = _link.Reader;
				if ((Msg)r.ReadByte() != Msg.Accept)
				{
					throw new IOException("refused");
				}
				Id = r.ReadInt32();
				MaxClients = r.ReadInt32();
				TimeoutMilliSec = r.ReadInt32();
				for (int n = r.ReadInt32(); n > 0; n--)
				{
					_clients[r.ReadInt32()] = r.ReadInt64();
				}
				tcp.ReceiveTimeout = 0;
			}
			catch (Exception)
			{
				tcp.Close();
				State = ClientState.Stop;
				return false;
			}
			Post(new Note { Type = Msg.Accept });
			State = ClientState.Standby;
			new Thread(ReadLoop) { IsBackground = true }.Start();
			return true;
		}

		public void Stop()
		{
			State = ClientState.Stop;
			if (_link != null)
			{
				_link.Close();
			}
		}

		public List<string> GetLinkedClientsToString()
		{
			return GetClients().Select(kv => kv.Key + " : " + new IPAddress(kv.Value)).ToList();
		}

		internal Dictionary<int, long> GetClients()
		{
			lock (_inbox)
			{
				return new Dictionary<int, long>(_clients);
			}
		}

		internal List<int> GetTimeoutIds()
		{
			return new List<int>(_timeoutIds);
		}

		internal Dictionary<int, int> GetRtt()
		{
			lock (_inbox)
			{
				return _rtt;
			}
		}

		internal void Send(Msg type, Action<BinaryWriter> body)
		{
			_link.Send(type, body);
		}

		/// <summary>
		/// Raises the callbacks of what has arrived, in order, and moves the frames to the given queue.
		/// Returns whether a timeout was told and not yet resumed.
		/// </summary>
		internal bool Dispatch(Queue<List<byte[]>> frames)
		{
			bool timedOut = false;
			while (State != ClientState.Stop)
			{
				Note note;
				lock (_inbox)
				{
					if (_inbox.Count == 0)
					{
						break;
					}
					note = _inbox.Dequeue();
					if (note.Type == Msg.Add)
					{
						_clients[note.Id] = note.Address;
					}
					else if (note.Type == Msg.Remove)
					{
						_clients.Remove(note.Id);
					}
				}
				switch (note.Type)
				{
					case Msg.Frame:
						frames.Enqueue(note.Frame);
						break;
					case Msg.Accept:
						if (OnConnect != null) { OnConnect(this); }
						break;
					case Msg.Add:
						if (OnAddClient != null) { OnAddClient(note.Id); }
						break;
					case Msg.Remove:
						if (OnRemoveClient != null) { OnRemoveClient(note.Id); }
						break;
					case Msg.Timeout:
						_timeoutIds = note.Ids;
						timedOut = true;
						if (OnTimeoutClients != null) { OnTimeoutClients(new List<int>(note.Ids)); }
						break;
					case Msg.Resume:
						_timeoutIds = new List<int>();
						timedOut = false;
						if (OnResumeTimeout != null) { OnResumeTimeout(); }
						break;
					case Msg.Quit:
						if (OnQuitServer != null) { OnQuitServer(); }
						break;
					case Msg.Closed:
						_link.Close();
						if (OnDisconnect != null) { OnDisconnect(this); }
						State = ClientState.Stop;
						break;
				}
			}
			return timedOut;
		}

		internal void WaitForMessage(int milliseconds)
		{
			lock (_inbox)
			{
				if (_inbox.Count == 0)
				{
					Monitor.Wait(_inbox, milliseconds);
				}
			}
		}

		private void Post(Note note)
		{
			lock (_inbox)
			{
				_inbox.Enqueue(note);
				Monitor.PulseAll(_inbox);
			}
		}

		private void ReadLoop()
		{
			var r = _link.Reader;
			try
			{
				while (true)
				{
					var note = new Note { Type = (Msg)r.ReadByte() };
					switch (note.Type)
					{
						case Msg.Ping:
							long ticks = r.ReadInt64();
							_link.Send(Msg.Pong, w => w.Write(ticks));
							continue;
						case Msg.Rtt:
							var rtt = new Dictionary<int, int>();
							for (int n = r.ReadInt32(); n > 0; n--)
							{
								rtt[r.ReadInt32()] = r.ReadInt32();
							}
							lock (_inbox) { _rtt = rtt; }
							continue;
						case Msg.Add:
							note.Id = r.ReadInt32();
							note.Address = r.ReadInt64();
							break;
						case Msg.Remove:
							note.Id = r.ReadInt32();
							break;
						case Msg.Timeout:
							note.Ids = new List<int>();
							for (int n = r.ReadInt32(); n > 0; n--)
							{
								note.Ids.Add(r.ReadInt32());
							}
							break;
						case Msg.Frame:
							note.Frame = Link.ReadFrame(r);
							break;
						case Msg.Resume:
						case Msg.Quit:
							break;
						default:
							throw new InvalidDataException();
					}
					Post(note);
				}
			}
			catch (Exception)
			{
			}
			Post(new Note { Type = Msg.Closed });
		}
	}
}
