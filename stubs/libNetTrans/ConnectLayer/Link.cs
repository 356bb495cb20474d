// Stand-in for libNetTrans (the transport library of thrts3NetworkDLL): a small working replacement over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace libNetTrans.ConnectLayer
{
	public enum ClientState
	{
		Stop,
		Connecting,
		Standby,
	}

	public enum TransType
	{
		Tcp,
	}

	// Message kinds on the wire; Closed never leaves a process.
	internal enum Msg : byte
	{
		Hello, Accept, Refuse, Add, Remove, Frame, Timeout, Resume, Quit, Ping, Pong, Rtt,
		SetMaxClients, SetHost, SetAuthKey, Detach, SetTimeout, Closed,
	}

	// One TCP connection: a type byte, then the fields written by BinaryWriter.
	internal class Link
	{
		private readonly TcpClient _tcp;
		private readonly object _sendLock = new object();
		public readonly BinaryReader Reader;
		public readonly long Address;

		public Link(TcpClient tcp)
		{
			_tcp = tcp;
			_tcp.NoDelay = true;
			Reader = new BinaryReader(tcp.GetStream());
			var ip = ((IPEndPoint)tcp.Client.RemoteEndPoint).Address.MapToIPv4();
			Address = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
		}

		public bool Send(Msg type, Action<BinaryWriter> body = null)
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			w.Write((byte)type);
			if (body != null)
			{
				body(w);
			}
			w.Flush();
			try
			{
				lock (_sendLock)
				{
					_tcp.GetStream().Write(ms.GetBuffer(), 0, (int)ms.Length);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		// Ends the sending side: the other end reads what was sent, then the end of the stream.
		public void Shutdown()
		{
			try { _tcp.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
		}

		public void Close()
		{
			try { _tcp.Close(); } catch (Exception) { }
		}

		public static void WriteBytes(BinaryWriter w, byte[] data)
		{
			w.Write(data == null ? -1 : data.Length);
			if (data != null)
			{
				w.Write(data);
			}
		}

		public static byte[] ReadBytes(BinaryReader r)
		{
			int len = r.ReadInt32();
			if (len < 0)
			{
				return null;
			}
			var data = r.ReadBytes(len);
			if (data.Length != len)
			{
				throw new EndOfStreamException();
			}
			return data;
		}

		public static void WriteFrame(BinaryWriter w, List<byte[]> frame)
		{
			w.Write(frame.Count);
			foreach (var data in frame)
			{
				WriteBytes(w, data);
			}
		}

		public static List<byte[]> ReadFrame(BinaryReader r)
		{
			var frame = new List<byte[]>();
			for (int n = r.ReadInt32(); n > 0; n--)
			{
				frame.Add(ReadBytes(r));
			}
			return frame;
		}
	}
}
