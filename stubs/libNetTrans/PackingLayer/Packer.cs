// Stand-in for libNetTrans (the transport library of thrts3NetworkDLL): a small working replacement over TCP.
using System.Collections.Generic;
using libNetTrans.ConnectLayer;

namespace libNetTrans.PackingLayer
{
	/// <summary>
	/// Packs what the game sends into frames, one a call of Update, and hands out the frames the server relays.
	/// A client runs at most Delay frames ahead of the frames it has taken.
	/// </summary>
	public class Packer
	{
		private readonly TransTcpClient _client;
		private readonly List<byte[]> _pending = new List<byte[]>();
		private readonly Queue<List<byte[]>> _frames = new Queue<List<byte[]>>();
		private List<byte[]> _received = new List<byte[]>();
		private int _sent;
		private int _taken;

		public Packer(TransTcpClient client)
		{
			_client = client;
		}

		public object Transporter { get { return _client; } }
		public int MaxClients { get { return _client.MaxClients; } }

		public bool SendData(byte[] data)
		{
			if (data == null || _client.State == ClientState.Stop)
			{
				return false;
			}
			_pending.Add(data);
			return true;
		}

		public bool SendData(TransType type, byte[] data)
		{
			return SendData(data);
		}

		/// <summary>
		/// Sends this client's frame and takes the next frame; with isRecvWait it waits for one when this client
		/// is Delay frames ahead, until a timeout is told to it. False once the link is down.
		/// </summary>
		public bool Update(bool isRecvWait)
		{
			if (_client.State == ClientState.Stop)
			{
				return false;
			}
			if (_sent - _taken <= _client.Delay)
			{
				_client.Send(Msg.Frame, w => Link.WriteFrame(w, _pending));
				_pending.Clear();
				_sent++;
			}
			_received = new List<byte[]>();
			while (true)
			{
				bool timedOut = _client.Dispatch(_frames);
				if (_client.State == ClientState.Stop)
				{
					return false;
				}
				if (_frames.Count > 0)
				{
					_received = _frames.Dequeue();
					_taken++;
					return true;
				}
				if (!isRecvWait || timedOut || _sent - _taken <= _client.Delay)
				{
					return true;
				}
				_client.WaitForMessage(100);
			}
		}

		public List<byte[]> GetReceivedData() { return _received; }
		public int GetDelayBufferCount() { return _frames.Count; }
		public string GetQueueCount() { return "queue:\tsend " + _pending.Count + "\treceived " + _frames.Count; }
		public Dictionary<int, long> GetClients() { return _client.GetClients(); }
		public HashSet<int> GetClientIDs() { return new HashSet<int>(_client.GetClients().Keys); }
		public List<int> GetTimeoutClientIDs() { return _client.GetTimeoutIds(); }
		public int GetSelfClientId() { return _client.Id; }

		public void GetClientRtt(ref Dictionary<int, int> rtt)
		{
			rtt = new Dictionary<int, int>(_client.GetRtt());
		}

		public void SetMaxClients(int max)
		{
			_client.MaxClients = max;
			_client.Send(Msg.SetMaxClients, w => w.Write(max));
		}

		public void SetHost(int id) { _client.Send(Msg.SetHost, w => w.Write(id)); }
		public void SetAuthKey(byte[] key) { _client.Send(Msg.SetAuthKey, w => Link.WriteBytes(w, key)); }
		public void DetachClient(int id) { _client.Send(Msg.Detach, w => w.Write(id)); }

		public void SetTimeoutMilliSec(int milliseconds)
		{
			_client.TimeoutMilliSec = milliseconds;
			_client.Send(Msg.SetTimeout, w => w.Write(milliseconds));
		}

		public int GetTimeoutMilliSec() { return _client.TimeoutMilliSec; }
		public void Stop() { _client.Stop(); }

		// Nothing is logged here.
		public void FlushLog()
		{
		}
	}
}
