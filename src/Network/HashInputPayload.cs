/*
 * Carries a map from frame number to hash value for sync checks. Serialize packs the map into
 * AppData and then calls the base layout, and DeserializeInputData rebuilds the map from AppData
 * once the base header has been read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace thrts3NetworkDLL.Network
{
	/// <summary>
	/// 同期のチェックに使用するハッシュ値の入力を表す入力データのペイロードタイプ。
	/// </summary>
	internal class HashInputPayload : InputPayload
	{
		/// <summary>
		/// フレーム番号とハッシュ値を対応づけたデータを列挙します。
		/// </summary>
		public Dictionary <int, int> Hashes = new Dictionary <int, int>();

		public HashInputPayload( Dictionary <int, int> hashes = null )
		{
			PayloadType = InputPayloadType.HashInput;
			if ( hashes != null )
			{
				Hashes = hashes;
				AppData = new Byte [ 4 + ( 4 + 4 ) * Hashes.Count () ];
			}
		}

		/// <summary>
		/// AppData is sized to the current Hashes, so hashes added after the constructor are kept.
		/// </summary>
		public override byte[] Serialize()
		{
			int curr = 0;
			// Layout is a 4-byte count followed by 8 bytes per entry (key, then value); e.g. 3
			// entries give 4 + 8 * 3 = 28 bytes.
			AppData = new Byte [ 4 + ( 4 + 4 ) * Hashes.Count () ];

			BitConverter.GetBytes ( Hashes.Count () ).CopyTo ( AppData, curr ); curr += 4;
			foreach ( var h in Hashes )
			{
				BitConverter.GetBytes ( h.Key ).CopyTo ( AppData, curr ); curr += 4;
				BitConverter.GetBytes ( h.Value ).CopyTo ( AppData, curr ); curr += 4;
			}

			return base.Serialize ();
		}

		public override void DeserializeInputData()
		{
			int curr = 0;

			// Clearing first means short or missing AppData yields an empty map; the loop stops
			// early when fewer than 8 bytes remain, and a repeated key keeps its last value.
			Hashes.Clear ();
			if ( AppData == null || AppData.Length < 4 )
			{
				return;
			}

			int count = BitConverter.ToInt32 ( AppData, curr ); curr += 4;
			for ( int i = 0; i < count && AppData.Length - curr >= 8; i++ )
			{
				int k = BitConverter.ToInt32 ( AppData, curr ); curr += 4;
				int v = BitConverter.ToInt32 ( AppData, curr ); curr += 4;
				Hashes [ k ] = v;
			}
		}
	}
}
