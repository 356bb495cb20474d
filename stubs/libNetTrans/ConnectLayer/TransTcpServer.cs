// Stand-in for libNetTrans (the transport library of thrts3NetworkDLL): a small working replacement over TCP.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace libNetTrans.ConnectLayer
{
	/// <summary>
	/// Relays the clients' frames in lockstep: a frame goes to every client once each client has sent its part.
	/// Listens on every interface, or on the address that NETTRANS_LISTEN_ADDRESS names.
	/// </summary>
	public class TransTcpServer
	{
		private class Peer
		{
			public Link Link;
			public int Id;
			// When the frames began to wait for this client: its last frame, or the last relay.
			public DateTime LastRecv;
			public readonly Queue<List<byte[]>> Frames = new Queue<List<byte[]>>();
		}

		public int ClientTimeout { get; set; }
		public int Key { get; set; }

		private readonly object _gate = new object();
		private readonly List<Peer> _peers = new List<Peer>();
		private readonly HashSet<int> _timedOut = new HashSet<int>();
		private readonly HashSet<int> _toldTimeout = new HashSet<int>();
		private readonly Dictionary<int, int> _rtt = new Dictionary<int, int>();
		private readonly int _maxClientsCap;
		private int _maxClients;
		private int _nextId = 1;
		private bool _hasHost;
		private int _hostId;
		private byte[] _authKey;
		private TcpListener _listener;
		private volatile bool _running;

		// Nothing here reconnects or keeps a log: only the cap of clients is used.
		public TransTcpServer(int serverId, int maxClients, int hostId, byte[] reconnectionKey, bool isLogging)
		{
			_maxClientsCap = maxClients;
			_maxClients = maxClients;
			ClientTimeout = 30000;
		}

		public bool StartListening(int port)
		{
			var setting = Environment.GetEnvironmentVariable("NETTRANS_LISTEN_ADDRESS");
			var address = string.IsNullOrEmpty(setting) ? IPAddress.Any : IPAddress.Parse(setting);
			try
			{
				_listener = new TcpListener(address, port);
				_listener.Start();
			}
			catch (SocketException)
			{
				return false;
			}
			_running = true;
			new Thread(AcceptLoop) { IsBackground = true }.Start();
			new Thread(TickLoop) { IsBackground = true }.Start();
			return true;
		}

		public void Stop()
		{
			_running = false;
			try { _listener.Stop(); } catch (Exception) { }
			List<Peer> peers;
			lock (_gate)
			{
				peers = _peers.ToList();
				_peers.Clear();
			}
			foreach (var p in peers)
			{
				p.Link.Send(Msg.Quit);
				p.Link.Shutdown();
			}
		}

		public void FlushLog()
		{
		}

		private void AcceptLoop()
		{
			while (_running)
			{
				TcpClient tcp;
				try
				{
					tcp = _listener.AcceptTcpClient();
				}
				catch (Exception)
				{
					return;
				}
				new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
			}
		}

		private void Serve(TcpClient tcp)
		{
			Peer peer = null;
			Link link = null;
			try
			{
				tcp.ReceiveTimeout = 10000;
				link = new Link(tcp);
				var r = link.Reader;
				if ((Msg)r.ReadByte() != Msg.Hello)
				{
					return;
				}
				int askedId = r.ReadInt32();
				int key = r.ReadInt32();
				var auth = Link.ReadBytes(r);
				tcp.ReceiveTimeout = 0;
				peer = Admit(link, askedId, key, auth);
				while (peer != null && _running)
				{
					Handle(peer, (Msg)r.ReadByte(), r);
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (peer != null)
				{
					Drop(peer);
				}
				tcp.Close();
			}
		}

		private Peer Admit(Link link, int askedId, int key, byte[] auth)
		{
			lock (_gate)
			{
				string refusal = null;
				if (key != Key)
				{
					refusal = "key";
				}
				else if (_authKey != null && (auth == null || !auth.SequenceEqual(_authKey)))
				{
					refusal = "auth";
				}
				else if (_peers.Count >= _maxClients)
				{
					refusal = "full";
				}
				if (refusal != null)
				{
					link.Send(Msg.Refuse, w => w.Write(refusal));
					return null;
				}

				int id = askedId;
				if (id == 0 || _peers.Any(p => p.Id == id))
				{
					while (_peers.Any(p => p.Id == _nextId))
					{
						_nextId++;
					}
					id = _nextId++;
				}
				var peer = new Peer { Link = link, Id = id, LastRecv = DateTime.Now };
				link.Send(Msg.Accept, w =>
				{
					w.Write(id);
					w.Write(_maxClients);
					w.Write(ClientTimeout);
					w.Write(_peers.Count);
					foreach (var p in _peers)
					{
						w.Write(p.Id);
						w.Write(p.Link.Address);
					}
				});
				_peers.Add(peer);
				Broadcast(Msg.Add, w => { w.Write(id); w.Write(link.Address); });
				return peer;
			}
		}

		private void Handle(Peer peer, Msg type, System.IO.BinaryReader r)
		{
			switch (type)
			{
				case Msg.Frame:
					var frame = Link.ReadFrame(r);
					lock (_gate)
					{
						peer.Frames.Enqueue(frame);
						peer.LastRecv = DateTime.Now;
						if (_timedOut.Remove(peer.Id))
						{
							TellTimeouts();
						}
						Relay();
					}
					break;
				case Msg.Pong:
					long ticks = r.ReadInt64();
					lock (_gate)
					{
						_rtt[peer.Id] = (int)((Stopwatch.GetTimestamp() - ticks) * 1000 / Stopwatch.Frequency);
						Broadcast(Msg.Rtt, w =>
						{
							w.Write(_rtt.Count);
							foreach (var kv in _rtt)
							{
								w.Write(kv.Key);
								w.Write(kv.Value);
							}
						});
					}
					break;
				case Msg.SetMaxClients:
					int max = r.ReadInt32();
					lock (_gate)
					{
						if (IsHost(peer)) { _maxClients = Math.Min(max, _maxClientsCap); }
					}
					break;
				case Msg.SetHost:
					int hostId = r.ReadInt32();
					lock (_gate)
					{
						if (IsHost(peer)) { _hostId = hostId; _hasHost = true; }
					}
					break;
				case Msg.SetAuthKey:
					var authKey = Link.ReadBytes(r);
					lock (_gate)
					{
						if (IsHost(peer)) { _authKey = authKey; }
					}
					break;
				case Msg.SetTimeout:
					int timeout = r.ReadInt32();
					lock (_gate)
					{
						if (IsHost(peer)) { ClientTimeout = timeout; }
					}
					break;
				case Msg.Detach:
					int id = r.ReadInt32();
					Peer target;
					lock (_gate)
					{
						target = IsHost(peer) ? _peers.Find(p => p.Id == id) : null;
					}
					if (target != null)
					{
						Drop(target);
						target.Link.Shutdown();
					}
					break;
				default:
					throw new System.IO.InvalidDataException();
			}
		}

		// Until a client has been made the host, the first to ask takes the host's settings.
		private bool IsHost(Peer peer)
		{
			return !_hasHost || peer.Id == _hostId;
		}

		private void Drop(Peer peer)
		{
			lock (_gate)
			{
				if (!_peers.Remove(peer))
				{
					return;
				}
				_rtt.Remove(peer.Id);
				_toldTimeout.Remove(peer.Id);
				Broadcast(Msg.Remove, w => w.Write(peer.Id));
				if (_timedOut.Remove(peer.Id))
				{
					TellTimeouts();
				}
				Relay();
			}
		}

		// Sends each complete frame, the clients' parts in the order they joined; none while a client is timed out.
		private void Relay()
		{
			while (_timedOut.Count == 0 && _peers.Count > 0 && _peers.All(p => p.Frames.Count > 0))
			{
				var frame = new List<byte[]>();
				foreach (var p in _peers)
				{
					frame.AddRange(p.Frames.Dequeue());
					p.LastRecv = DateTime.Now;
				}
				Broadcast(Msg.Frame, w => Link.WriteFrame(w, frame));
			}
		}

		// Tells the waiting clients who is timed out, or that no one is any longer.
		private void TellTimeouts()
		{
			if (_timedOut.Count == 0)
			{
				foreach (var p in _peers.Where(p => _toldTimeout.Contains(p.Id)))
				{
					p.Link.Send(Msg.Resume);
				}
				_toldTimeout.Clear();
				return;
			}
			var ids = _timedOut.ToList();
			foreach (var p in _peers.Where(p => !_timedOut.Contains(p.Id)))
			{
				p.Link.Send(Msg.Timeout, w =>
				{
					w.Write(ids.Count);
					ids.ForEach(w.Write);
				});
				_toldTimeout.Add(p.Id);
			}
		}

		private void Broadcast(Msg type, Action<System.IO.BinaryWriter> body)
		{
			foreach (var p in _peers)
			{
				p.Link.Send(type, body);
			}
		}

		// Times out a client that holds the frames up, and measures each client's round trip.
		private void TickLoop()
		{
			var lastPing = DateTime.MinValue;
			while (_running)
			{
				Thread.Sleep(20);
				lock (_gate)
				{
					var now = DateTime.Now;
					var stalled = _peers.Where(p => !_timedOut.Contains(p.Id) && p.Frames.Count == 0
						&& (now - p.LastRecv).TotalMilliseconds > ClientTimeout).ToList();
					if (stalled.Any())
					{
						stalled.ForEach(p => _timedOut.Add(p.Id));
						TellTimeouts();
					}
					if ((now - lastPing).TotalMilliseconds >= 500)
					{
						lastPing = now;
						long ticks = Stopwatch.GetTimestamp();
						Broadcast(Msg.Ping, w => w.Write(ticks));
					}
				}
			}
		}
	}
}
