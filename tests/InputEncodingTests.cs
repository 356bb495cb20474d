/*
 * Round-trips InputPayload and InputParameter through their Serialize and Deserialize methods. The
 * tests check that each payload comes back as its concrete class with its header fields and data,
 * that a truncated buffer yields only the complete payloads, and that an InputParameter puts its
 * inputs in an order set by their content, not by the order they were appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using thrts3NetworkDLL.Network;
using Xunit;

namespace tests
{
	public class InputEncodingTests
	{
		/// <summary>
		/// A command for player 1 with the given frame number and data bytes.
		/// </summary>
		static InputPayload Command(int frame, params byte[] data) => new CommandInputPayload(data) { FrameNum = frame, PlayerId = 1 };

		[Fact]
		public void EachPayloadComesBackAsItsClassInTheParametersOrder()
		{
			var param = new InputParameter();
			param.AppendInput(new HashInputPayload(new Dictionary<int, int> { { 10, 1234 }, { 11, -5 } }) { FrameNum = 3 });
			param.AppendInput(new ChatInputPayload { Message = "こんにちは", FrameNum = 2, PlayerId = 1 });
			param.AppendInput(Command(2, 9, 8, 7));
			param.AppendInput(new MouseInputPayload { FrameNum = 1 });

			var back = InputParameter.Deserialize(param.Serialize()).Inputs;
			// The appended order was hash, chat, command, mouse; the result runs by frame: mouse
			// at frame 1, the command before the chat at frame 2, then the hash at frame 3.
			Assert.Equal(new[] { typeof(MouseInputPayload), typeof(CommandInputPayload), typeof(ChatInputPayload), typeof(HashInputPayload) },
				back.Select(p => p.GetType()));
			Assert.Equal(new byte[] { 9, 8, 7 }, back[1].InputData);
			Assert.Equal("こんにちは", ((ChatInputPayload)back[2]).Message);
			Assert.Equal(new Dictionary<int, int> { { 10, 1234 }, { 11, -5 } }, ((HashInputPayload)back[3]).Hashes);

			var appended = new InputParameter();
			// AppendInputsBySerializedParam returns how many payloads it added, four here, and
			// each re-serializes to the same bytes as the original.
			Assert.Equal(4, appended.AppendInputsBySerializedParam(param.Serialize()));
			Assert.Equal(param.Inputs.Select(p => p.Serialize()), appended.Inputs.Select(p => p.Serialize()));

			var later = new HashInputPayload();
			later.Hashes.Add(12, 34);
			// A HashInputPayload built empty and filled afterwards round-trips too; offset 0 reads
			// from the start of the buffer.
			Assert.Equal(later.Hashes, ((HashInputPayload)InputPayload.Deserialize(later.Serialize(), 0)).Hashes);
		}

		[Fact]
		public void PayloadKeepsItsHeaderFields()
		{
			var p = new KeyboardInputPayload(null) { UserId = 77, GameId = 3, PlayerId = 2, FrameNum = 40, TimeBin = 123456789L, InputData = new byte[] { 5 } };
			var back = InputPayload.Deserialize(p.Serialize(), 0);
			Assert.IsType<KeyboardInputPayload>(back);
			// Every header field, including the long TimeBin, must survive the round trip.
			Assert.Equal((77, 3, 2, 40, 123456789L), (back.UserId, back.GameId, back.PlayerId, back.FrameNum, back.TimeBin));
			Assert.Equal(new byte[] { 5 }, back.InputData);
		}

		[Fact]
		public void TruncatedParameterKeepsTheWholePayloadsOnly()
		{
			var param = new InputParameter();
			param.AppendInput(Command(1, 1));
			param.AppendInput(Command(2, 2));
			var data = param.Serialize();
			// Dropping the last three bytes cuts into the second payload, so only the first is
			// recovered and the count is 1.
			var cut = data.Take(data.Length - 3).ToArray();
			var back = new InputParameter();
			Assert.Equal(1, back.AppendInputsBySerializedParam(cut));
			Assert.Equal(new byte[] { 1 }, back.Inputs.Single().InputData);
			// A two-byte buffer too short for any payload gives -1 rather than 0.
			Assert.Equal(-1, back.AppendInputsBySerializedParam(new byte[] { 1, 0 }));
		}

		[Fact]
		public void OrderDoesNotDependOnArrival()
		{
			var inputs = new[] { Command(2, 1), Command(1, 3), Command(1, 2), new ChatInputPayload { FrameNum = 1, PlayerId = 0 } };
			var one = new InputParameter();
			var other = new InputParameter();
			foreach (var p in inputs) { one.AppendInput(p); }
			foreach (var p in inputs.Reverse()) { other.AppendInput(p); }
			Assert.Equal(one.Inputs, other.Inputs);
			// Both arrival orders give the same list: the player 0 chat at frame 1 first, then the
			// frame 1 commands with data 2 before data 3, then the frame 2 command.
			Assert.Equal(new[] { inputs[3], inputs[2], inputs[1], inputs[0] }, one.Inputs);
		}
	}
}
