/*
 * Collects the input payloads for one frame in a list that is re-sorted after every add, and
 * converts the whole set to and from a length-prefixed byte stream. Inputs can arrive as raw
 * bytes, as one serialized payload, as another InputParameter, or as a full serialized parameter,
 * and all these paths end in AppendInput, which locks the list. Serialize and both parameter
 * readers share one layout: an int count, then for each payload an int length and the bytes from
 * InputPayload.Serialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace thrts3NetworkDLL.Network
{
	/// <summary>
	/// プレイヤーからの入力を保持するクラス。
	/// 一つのInputPayloadが一つの入力情報を表しています。
	/// いわば[0], [1], [2]・・・という入力がInputPayloadに当たります。
	/// </summary>
	public class InputParameter
	{
		/// <summary>
		/// このInputParameterに対応するフレーム番号。
		/// </summary>
		public int FrameNum { get; private set; }

		/// <summary>
		/// 入力情報をためておくリストです。
		/// </summary>
		public List <InputPayload> Inputs { get; private set; }

		/// <summary>
		/// Scratch buffer reused by Serialize and cleared at the start of each call.
		/// </summary>
		private readonly List <byte> _buf = new List <byte>();

		public InputParameter( int frame )
		{
			FrameNum = frame;
			Inputs = new List <InputPayload>();
		}

		/// <summary>
		/// Starts at frame -1, the same value Clear uses by default.
		/// </summary>
		public InputParameter():this( -1 )
		{
		}

		/// <summary>
		/// 外部から受け取ったbyte配列を入力データとして適用します。
		/// </summary>
		/// <param name="data">入力データ</param>
		public bool AppendInputByData( byte[] data, int len = -1 )
		{
			if( data == null )
			{
				return false;
			}
			if( len < 0 )
			{
				len = data.Length;
			}

			// Wraps the bytes in a plain InputPayload, so it takes the shared default ids and
			// frame and its type is Nothing; a len larger than data.Length makes Array.Copy throw.
			InputPayload p = new InputPayload();
			p.InputData = new Byte[len];
			Array.Copy( data, p.InputData, len );

			return AppendInput( p );
		}

		/// <summary>
		/// シリアライズされたデータを展開して入力データとすることができます。
		/// </summary>
		public bool AppendInputBySerializedPayload( byte[] serializedData, int pos = 0 )
		{
			if( serializedData == null )
			{
				return false;
			}

			// Reads a single payload starting at pos, and the type field at pos picks the
			// subclass.
			return AppendInput( InputPayload.Deserialize( serializedData, pos ) );
		}

		/// <summary>
		/// 入力データ型を受け取って、適用します。
		/// </summary>
		public bool AppendInput( InputPayload payload )
		{
			if( payload == null )
			{
				return false;
			}

			lock( Inputs )
			{
				// FrameNum only moves forward, and only for payloads from DefaultUserId; e.g.
				// FrameNum 5 with such a payload at frame 7 becomes 7, while one at frame 3 leaves
				// it at 5.
				if( payload.UserId == InputPayload.DefaultUserId && FrameNum < payload.FrameNum )
				{
					FrameNum = payload.FrameNum;
				}

				Inputs.Add( payload );
				// Keeps Inputs ordered by frame, player, type, data length, data bytes, then user,
				// game id and TimeBin, so equal sets of payloads end in the same order whatever
				// order they arrived in, unless two match on every key.
				Inputs.Sort( ( a, b ) =>
				{
					if( a.FrameNum != b.FrameNum )
					{
						return a.FrameNum - b.FrameNum;
					}
					if( a.PlayerId != b.PlayerId )
					{
						return a.PlayerId - b.PlayerId;
					}
					if( a.PayloadType != b.PayloadType )
					{
						return (int)a.PayloadType - (int)b.PayloadType;
					}
					if( a.InputData.Length != b.InputData.Length )
					{
						return a.InputData.Length - b.InputData.Length;
					}
					for( int i = 0; i < a.InputData.Length; i++ )
					{
						if( a.InputData[i] != b.InputData[i] )
						{
							return a.InputData[i] - b.InputData[i];
						}
					}
					if( a.FrameNum != b.FrameNum )
					{
						return a.FrameNum - b.FrameNum;
					}
					if( a.UserId != b.UserId )
					{
						return a.UserId - b.UserId;
					}
					if( a.GameId != b.GameId )
					{
						return a.GameId - b.GameId;
					}
					if( a.TimeBin == b.TimeBin )
					{
						return 0;
					}
					return a.TimeBin <= b.TimeBin ? -1 : 1;
				}
				);
			}
			return true;
		}

		/// <summary>
		/// 入力リストを受け取ってマージする。
		/// </summary>
		/// <returns>評価した入力データの個数</returns>
		public int AppendInputsByParam( InputParameter param )
		{
			if( param == null )
			{
				return -1;
			}

			int countInputs = 0;

			lock( Inputs )
			{
				// Counts only payloads that AppendInput accepted, after dropping null entries;
				// taking the Inputs lock again inside AppendInput works because the lock is
				// reentrant on the same thread.
				countInputs +=
					param.Inputs.Where( a => a != null ).Count( AppendInput );
			}

			return countInputs;
		}

		/// <summary>
		/// シリアライズされた入力パラメータの配列データを
		/// 展開して、自身の入力リストにアペンドします。
		/// 引数となる配列は、シリアライズされた入力パラメータすべてであると仮定し展開します。
		/// 
		/// このInputParameter.Serialize() によって得られた配列に対して使用できます。
		/// </summary>
		/// <returns>追加した入力パラメータの数</returns>
		public int AppendInputsBySerializedParam( byte[] buf )
		{
			if( buf == null || buf.Length < 4 )
			{
				return -1;
			}

			int createdParams = 0;
			int current = 0;

			int paramsNum = BitConverter.ToInt32( buf, current ); current += 4;
			// Example: payloads of 40 and 52 bytes form 4 + (4 + 40) + (4 + 52) = 104 bytes.
			// Reading stops when a length field is missing or longer than the bytes left, and a
			// zero or negative length is skipped without moving past any data.
			for( int i = 0; i < paramsNum && buf.Length >= current + 4; i++ )
			{
				int num = BitConverter.ToInt32( buf, current ); current += 4;
				if( buf.Length < current + num )
				{
					break;
				}

				if( num > 0 )
				{
					if( AppendInputBySerializedPayload( buf, current ) )
					{
						createdParams++;
					}
					current += num;
				}
			}

			return createdParams;
		}

		/// <summary>
		/// 入力リストから指定の入力を削除します。
		/// </summary>
		public bool RemoveInput( InputPayload payload )
		{
			if( !Inputs.Contains( payload ) )
			{
				return false;
			}

			Inputs.Remove( payload );

			return true;
		}

		/// <summary>
		/// 入力データを初期化します。
		/// </summary>
		public void Clear( int frame = -1 )
		{
			FrameNum = frame;
			Inputs.Clear();
		}

		public byte [] Serialize()
		{
			_buf.Clear ();
			_buf.AddRange ( BitConverter.GetBytes ( Inputs.Count() ) );
			foreach ( var input in Inputs )
			{
				var serializedData = input.Serialize();
				_buf.AddRange ( BitConverter.GetBytes ( serializedData.Length ) );
				_buf.AddRange ( serializedData );
			}
			return _buf.ToArray();
		}

		/// <summary>
		/// Builds a new parameter at frame -1 and reads with the same rules as
		/// AppendInputsBySerializedParam, but a null buf throws instead of returning -1.
		/// </summary>
		public static InputParameter Deserialize( byte [] buf )
		{
			InputParameter param = new InputParameter ();

			if ( buf.Length < 4 )
			{
				return param;
			}
			int current = 0;

			int paramsNum = BitConverter.ToInt32 ( buf, current ); current += 4;
			for ( int i = 0; i < paramsNum && buf.Length >= current + 4; i++ )
			{
				int num = BitConverter.ToInt32 ( buf, current ); current += 4;
				if ( buf.Length < current + num )
				{
					break;
				}

				if ( num > 0 )
				{
					param.AppendInputBySerializedPayload ( buf, current );
					current += num;
				}
			}

			return param;
		}
	}
}
