/*
 * Chat payload that carries a text message, encoded as UTF-16 (Encoding.Unicode) into InputData on
 * Serialize and decoded back from InputData after deserialization.
 */
using System.Text;

namespace thrts3NetworkDLL.Network
{
    using System;

    class ChatInputPayload : InputPayload
    {
        public String Message { get; set; }


        public ChatInputPayload()
        {
            PayloadType = InputPayloadType.ChatInput;
            Message = String.Empty;
        }

        public override byte[] Serialize()
        {
            // Encoding here replaces InputData, so Message decides what is sent; e.g. "hi" becomes
            // 4 bytes.
            InputData = Encoding.Unicode.GetBytes(Message);
            return base.Serialize();
        }

        public override void DeserializeInputData()
        {
            Message = Encoding.Unicode.GetString(InputData);
        }
    }
}
