/*
 * One input record made of header fields (type, user, game, player, frame, timestamp) and two
 * variable byte blocks, InputData and AppData. Static defaults hold the shared ids and the current
 * frame counter, and the parameterless constructor copies them into each new payload. Serialize
 * writes a fixed binary layout. Deserialize reads the type field, creates the matching subclass,
 * fills it with LocalDeserialize and then calls that subclass's DeserializeInputData to rebuild
 * typed data.
 */
using System;

namespace thrts3NetworkDLL.Network
{
	/// <summary>
	/// 一つの入力を表すデータクラスです。
	/// 各ユーザから送られたデータをこのデータクラスにパックしてサーバー間で送受信します。
	/// </summary>
	public class InputPayload
	{
		/// <summary>
		/// ゲームIDとして初期化される値です。
		/// DefaultPlayerId と同じ役割を果たします。
		/// </summary>
		private static int _defaultGameId = -1;

		/// <summary>
		/// GameId starts from _defaultGameId, which only Reset assigns.
		/// </summary>
		public int GameId { get; set; }
		public int PlayerId { get; set; }

		/// <summary>
		/// ユーザIDです。
		/// </summary>
		public int UserId { get; set; }

		/// <summary>
		/// InputParameterが持つものとは別に、自身が持っているフレーム値です。
		/// </summary>
		public int FrameNum { get; set; }

		/// <summary>
		/// Datetime をバイナリ出力したものです。
		/// </summary>
		public Int64 TimeBin { get; set; }

		/// <summary>
		/// 入力のタイプを表す列挙型です。
		/// </summary>
		public InputPayloadType PayloadType { get; set; }

		/// <summary>
		/// 入力データをシリアライズしたものを受け取ります。
		/// </summary>
		public byte [] InputData { get; set; }

		/// <summary>
		/// Extra block written after InputData; subclasses fill it or size it before base.Serialize
		/// runs.
		/// </summary>
		protected byte [] AppData {
			get;
			set;
		}

		/// <summary>
		/// 内部で使用するデフォルトのプレイヤーID。
		/// </summary>
		public static int DefaultPlayerId = -1;

		/// <summary>
		/// 内部で使用するデフォルトのユーザID。
		/// </summary>
		public static int DefaultUserId = 0;

		/// <summary>
		/// サーバーとの同期に使用するデフォルトのフレーム番号。
		/// </summary>
		public static int DefaultFrameNum = 0;

		/// <summary>
		/// フレーム番号を 1 増やします。
		/// </summary>
		public static void IncFrame()
		{
			// DefaultFrameNum is static and shared, so stepping it changes the frame of every
			// payload created afterwards with the parameterless constructor.
			DefaultFrameNum++;
		}

		/// <summary>
		/// フレーム番号を 1 減らします。
		/// </summary>
		public static void DecFrame()
		{
			DefaultFrameNum--;
		}

		/// <summary>
		/// 入力フレーム番号を 0 にリセットします。
		/// </summary>
		public static void ResetFrameNum()
		{
			DefaultFrameNum = 0;
		}

		/// <summary>
		/// NetworkLibのデフォルト値をリセットします。
		/// </summary>
		public static void Reset()
		{
			_defaultGameId = -1;
			DefaultPlayerId = -1;
			DefaultUserId = 0;
			DefaultFrameNum = 0;
		}

		public InputPayload()
		{
			GameId = _defaultGameId;
			PlayerId = DefaultPlayerId;
			UserId = DefaultUserId;
			FrameNum = DefaultFrameNum;
			// TimeBin is local time from DateTime.ToBinary and is the last tie-break when
			// InputParameter sorts payloads.
			TimeBin = DateTime.Now.ToBinary();
			PayloadType = InputPayloadType.Nothing;
			InputData = new Byte[0];
			AppData = new Byte[0];
		}
		/// <summary>
		/// An argument of -1 falls back to the defaults, frame is used as given, and UserId and
		/// TimeBin stay 0.
		/// </summary>
		public InputPayload( InputPayloadType type, int pId=-1, int gId=-1, int frame=0 )
		{
			PayloadType = type;
			PlayerId = (pId != -1) ? pId : DefaultPlayerId;
			GameId = (gId != -1) ? gId : _defaultGameId;
			FrameNum = frame;
			InputData = new Byte[0];
			AppData = new Byte[0];
		}

		/// <summary>
		/// このInputPayloadの送信直前に実行し、
		/// サーバー側へ送信できるbyte配列データを生成します。
		/// </summary>
		/// <returns> この入力データ型 </returns>
		public virtual byte [] Serialize()
		{
			// Size is 28 header bytes plus 4 + InputData.Length plus 4 + AppData.Length; e.g. a
			// mouse payload with empty InputData and a 64-byte AppData gives 28 + 4 + 4 + 64 = 100
			// bytes. BitConverter writes the integers, so byte order follows the machine.
			int bufSize =
				(
				4 +     // Type
				4 +     // UserId
				4 +		// GameId
				4 +		// PlayerId
				4 +     // FrameNum
				8       // TimeBin
				) +
				( 4 + InputData.Length +
				  4 + AppData.Length )  // 固定長を除く部分
			;

			int current = 0;
			byte [] buf = new Byte [bufSize];

			// Field order must match LocalDeserialize: type, user, game, player, frame, TimeBin,
			// then each block after its length.
			BitConverter.GetBytes ( (int) PayloadType ).CopyTo ( buf, current );
			current += 4;
			BitConverter.GetBytes ( UserId ).CopyTo ( buf, current );
			current += 4;
			BitConverter.GetBytes ( GameId ).CopyTo ( buf, current );
			current += 4;
			BitConverter.GetBytes ( PlayerId ).CopyTo ( buf, current );
			current += 4;

			BitConverter.GetBytes ( FrameNum ).CopyTo ( buf, current );
			current += 4;
			BitConverter.GetBytes ( TimeBin ).CopyTo ( buf, current );
			current += 8;
			BitConverter.GetBytes ( InputData.Length ).CopyTo ( buf, current );
			current += 4;
			InputData.CopyTo ( buf, current );
			current += InputData.Length;
			BitConverter.GetBytes ( AppData.Length ).CopyTo ( buf, current );
			current += 4;
			AppData.CopyTo ( buf, current );
			current += AppData.Length;
			return buf;
		}
		private void LocalDeserialize( byte[] data, int startIndex )
		{
			// Data shorter than the 28-byte header leaves every field as constructed.
			if( data.Length - startIndex < 28 )
			{
				return;
			}

			PayloadType = (InputPayloadType)BitConverter.ToInt32( data, startIndex );
			startIndex += 4;
			UserId = BitConverter.ToInt32( data, startIndex );
			startIndex += 4;
			GameId = BitConverter.ToInt32( data, startIndex );
			startIndex += 4;
			PlayerId = BitConverter.ToInt32( data, startIndex );
			startIndex += 4;
			FrameNum = BitConverter.ToInt32( data, startIndex );
			startIndex += 4;
			TimeBin = BitConverter.ToInt64( data, startIndex );
			startIndex += 8;

			int inputDataSize = BitConverter.ToInt32( data, startIndex );
			startIndex += 4;
			// A block length larger than the bytes left is clamped to what remains, while a
			// negative length stops reading and leaves that block and the rest as constructed.
			if( data.Length - startIndex < inputDataSize )
			{
				inputDataSize = data.Length - startIndex;
			}
			if( inputDataSize < 0 )
			{
				return;
			}
			InputData = new Byte[inputDataSize];
			System.Array.Copy( data, startIndex, InputData, 0, inputDataSize );
			startIndex += inputDataSize;

			// A buffer that ends after InputData leaves AppData as the constructor set it, such as
			// 64 zero bytes for a mouse payload.
			if( data.Length - startIndex < 4 )
			{
				return;
			}
			int appDataSize = BitConverter.ToInt32( data, startIndex );
			startIndex += 4;
			if( data.Length - startIndex < appDataSize )
			{
				appDataSize = data.Length - startIndex;
			}
			if( appDataSize < 0 )
			{
				return;
			}
			AppData = new Byte[appDataSize];
			System.Array.Copy( data, startIndex, AppData, 0, appDataSize );
			startIndex += appDataSize;
		}

		/// <summary>
		/// サーバー側から受け取ったbyte配列の入力データをデシリアライズして入力データ型に戻します。
		/// </summary>
		/// <param name="data"> データ </param>
		/// <param name="startIndex"> 開始位置 </param>
		/// <returns> 入力データ型 </returns>
		public static InputPayload Deserialize( byte[] data, int startIndex )
		{
			// The type is read before the subclass is chosen, so data must hold at least 4 bytes
			// at startIndex or BitConverter throws.
			InputPayloadType type = (InputPayloadType)BitConverter.ToInt32( data, startIndex );
			InputPayload p;

			if( type == InputPayloadType.MouseInput )
			{
				MouseInputPayload m = new MouseInputPayload();
				m.LocalDeserialize( data, startIndex );
				m.DeserializeInputData();
				p = m;
			}
			else if( type == InputPayloadType.KeyboardInput )
			{
				KeyboardInputPayload k = new KeyboardInputPayload( null );
				k.LocalDeserialize( data, startIndex );
				k.DeserializeInputData();
				p = k;
			}
			else if( type == InputPayloadType.CommandInput || type == InputPayloadType.NetworkInternalCommandInput )
			{
				// Both command types map to CommandInputPayload; LocalDeserialize then overwrites
				// PayloadType with the value read, so the internal command type is kept.
				CommandInputPayload c = new CommandInputPayload( null );
				c.LocalDeserialize( data, startIndex );
				c.DeserializeInputData();
				p = c;
			}
			else if( type == InputPayloadType.HashInput )
			{
				HashInputPayload h = new HashInputPayload(null);
				h.LocalDeserialize ( data, startIndex );
				h.DeserializeInputData ();
				p = h;
			}
			else if ( type == InputPayloadType.ChatInput )
			{
				ChatInputPayload c = new ChatInputPayload ();
				c.LocalDeserialize ( data, startIndex );
				c.DeserializeInputData ();
				p = c;
			}
			else
			{
				// Unknown type values fall back to a plain InputPayload that keeps the raw type
				// number.
				p = new InputPayload();
				p.LocalDeserialize( data, startIndex );
				p.DeserializeInputData();
			}
			return p;
		}

		/// <summary>
		/// 受け取ったbyte配列の入力データをデシリアライズして入力データ型に戻します
		/// </summary>
		public virtual void DeserializeInputData()
		{
		}

		/// <summary>
		/// 入力の種類を表す値です。
		/// </summary>
		public enum InputPayloadType : int
		{
			/// <summary>
			/// These numbers are written as the first 4 bytes of each serialized payload and are
			/// the third sort key in InputParameter.
			/// </summary>
			Nothing                     = 0,
			MouseInput                  = 1,
			KeyboardInput               = 2,
			CommandInput                = 3,
			NetworkInternalCommandInput = 4,
			HashInput                   = 5,
			ChatInput                   = 6,
		}
	}
}
