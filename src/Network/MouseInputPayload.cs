/*
 * Mouse payload that reserves a 64-byte zeroed AppData block and holds a Mouse object that is
 * never written into the serialized bytes. Serialize passes straight to the base layout, and
 * DeserializeInputData sets Mouse to a new empty object whatever bytes were received.
 */
using System;

namespace thrts3NetworkDLL.Network
{
    class MouseInputPayload : InputPayload
    {
        /// <summary>
        /// データ入力情報のことです。
        /// </summary>
        public object Mouse
        {
            get;
            private set;
        }

        /// <summary>
        /// <para>引数無しバージョン</para>
        /// <para>望むのであれば、欲しい入力データを事前に作ることができますが</para>
        /// <para><b>特に使用する必要はありません</b></para>
        /// <para>この場合はネットワーク側で入力データ型を設定する際に使用されます</para>
        /// </summary>
        public MouseInputPayload()
        {
            // Sizing AppData here makes each serialized mouse payload 100 bytes when InputData is
            // empty: 28 header bytes, two 4-byte lengths and 64.
            AppData = new Byte [ 64 ];
            PayloadType = InputPayloadType.MouseInput;
        }

        /// <summary>
        /// <para>引数有りバージョン</para>
        /// <para>望むのであれば、欲しい入力データを事前に作ることができます</para>
        /// <para><b>特に使用する必要はありません</b></para>
        /// <para>この場合はネットワーク側で入力データ型を設定する際に使用されます</para>
        /// </summary>
        public MouseInputPayload( object mouse )
        {
            AppData = new Byte [ 64 ];
            PayloadType = InputPayloadType.MouseInput;
            Mouse = mouse;
        }

        /// <summary>
        /// このInputPayloadの送信直前に実行し、
        /// サーバー側へ送信できるbyte配列データを生成します。
        /// </summary>
        /// <returns> この入力データ型 </returns>
        public override byte [] Serialize()
        {
            return base.Serialize();
        }

        /// <summary>
        /// 受け取ったbyte配列の入力データをデシリアライズして入力データ型に戻します
        /// </summary>
        public override void DeserializeInputData()
        {
            Mouse = new object();
        } // byte[] -> object
    }
}
