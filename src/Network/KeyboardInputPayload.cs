/*
 * Keyboard payload that reserves a 128-byte zeroed AppData block and holds a Keyboard object that
 * is never written into the serialized bytes; after deserialization Keyboard becomes a new empty
 * object. Two private helpers pack booleans into bytes and back, one bit per flag.
 */
using System;

namespace thrts3NetworkDLL.Network
{
	/// <summary>
	/// キーボード操作（今のところ未実装）を取り掛かる予定です
	/// </summary>
	class KeyboardInputPayload : InputPayload
	{
		/// <summary>
		/// キーボードデータが格納される予定です
		/// </summary>
		public object Keyboard;

        public KeyboardInputPayload()
        {
            PayloadType = InputPayloadType.KeyboardInput;
            Keyboard = new Object();
            AppData = new Byte[128];
        }

		public KeyboardInputPayload( object keyboard )
		{
			PayloadType = InputPayloadType.KeyboardInput;
			Keyboard = keyboard;
			AppData = new Byte [ 128 ];
		}

		private static byte [] BitsToBytes( Boolean [] bits )
		{
			// Rounds up to whole bytes, with bit j of byte i taken from bits[i * 8 + j]; e.g. 10
			// flags give 2 bytes, and flag 9 lands in bit 1 of byte 1.
			int count8 = ( bits.Length + 7 ) / 8;

			byte [] bytes = new Byte [count8];
			for ( int i = 0; i < count8; i++ )
			{
				byte b = 0;
				for ( int j = 0; j < 8; j++ )
				{
					if ( ( i * 8 + j ) < bits.Length )
					{
						b |= (byte) ( ( ( bits [ i * 8 + j ] ) ? 1 : 0 ) << j );
					}
				}
				bytes [ i ] = b;
			}
			return bytes;
		}
		/// <summary>
		/// bytesから boolean型の配列を内部的に更新する。
		/// posを参照する
		/// bits.Length がcountより小さい場合は動かない（処理をreturnで抜ける）
		/// </summary>
		/// <param name="pos">読み取り位置が渡されます。最後に読み取った位置は pos + count/8 になります。</param>
		private static Boolean BytesToBits( byte [] bytes, ref Boolean [] bits, ref int pos, int count )
		{
			if ( bits.Length < count )
			{
				return false;
			}

			// Example: count 16 fills bits[0..15] from bytes[pos] and bytes[pos + 1], lowest bit
			// first.
			for ( int i = 0; i < count / 8; i++ )
			{
				for ( int j = 0; j < 8; j++ )
				{
					if ( ( i * 8 + j ) < count )
					{
						bits [ i * 8 + j ] = ( ( bytes [ pos ] & ( 1 << j ) ) == 0 ) ? false : true;
					}
				}
				pos++;
			}
			return true;
		}

		public override byte [] Serialize() { return base.Serialize(); }
		public override void DeserializeInputData()
		{
			Keyboard = new Object();
		}   // byte[] -> object
	}
}
