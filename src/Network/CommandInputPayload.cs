/*
 * Command payload whose InputData travels as raw bytes with no conversion; a null constructor
 * argument keeps the empty array set by the base constructor.
 */
namespace thrts3NetworkDLL.Network
{
	internal class CommandInputPayload : InputPayload
	{
		public CommandInputPayload( byte[] data = null )
		{
			PayloadType = InputPayloadType.CommandInput;
			if ( data != null )
			{
				InputData = data;
			}
		}
		public override byte[] Serialize()
		{
			return base.Serialize();
		}
		public override void DeserializeInputData()
		{
			// no need to convert;
		}
	}
}
