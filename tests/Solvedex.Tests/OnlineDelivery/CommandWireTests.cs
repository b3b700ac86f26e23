using Unity.Collections;
using Xunit;

namespace Solvedex.Tests.OnlineDelivery
{
    public class CommandWireTests
    {
        [Theory]
        [InlineData(1u, (byte)1, 0)]   // the client's first command: one frame, no edge
        [InlineData(2u, (byte)2, 1)]   // a dash edge at the command's tick
        public void CommandWrittenByTheClientIsReadWhollyByTheServer(uint clientTick, byte inputCount, int edgeCount)
        {
            var frame = new NetProtocol.InputFrame { moveX = 64, aimY = -127, buttons = (byte)(edgeCount > 0 ? NetProtocol.BtnDash : 0) };
            var edges = new[] { new PlayableOnlineCausalEdgeRecord { Tick = clientTick, MoveX = 64, AimY = -127, Buttons = NetProtocol.BtnDash } };
            var command = new NetProtocol.Command
            {
                clientTick = clientTick, inputCount = inputCount, input0 = frame, input1 = default,
                causalEdges = edges, causalEdgeCount = edgeCount
            };
            var writer = new DataStreamWriter(NetProtocol.MaximumCommandPacketBytes + 8, Allocator.Temp);
            NetProtocol.WriteCommand(ref writer, in command);

            var reader = new DataStreamReader(writer.AsNativeArray());
            Assert.Equal(NetProtocol.MsgCommand, reader.ReadByte());
            var scratch = new PlayableOnlineCausalEdgeRecord[PlayableOnlineCausalEdgeProtocol.MaximumEdgesPerCommand];
            Assert.True(NetProtocol.TryReadCommand(ref reader, scratch, out NetProtocol.Command read));
            Assert.Equal(reader.Length, reader.GetBytesRead());
            Assert.Equal(clientTick, read.clientTick);
            Assert.Equal(inputCount, read.inputCount);
            Assert.Equal((sbyte)64, read.input0.moveX);
            Assert.Equal(edgeCount, read.causalEdgeCount);
        }
    }
}
