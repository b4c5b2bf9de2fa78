using Xunit;

namespace ScreenTransfer.Tests
{
    public class InterleavingTests
    {
        static byte[][] PacketSet(byte first, int count)
        {
            byte[][] packets = new byte[count][];
            for (int i = 0; i < count; i++)
            {
                packets[i] = new byte[] { (byte)(first + i), 7, 7 };
            }
            return packets;
        }

        [Fact]
        public void SenderInterleavesSetsThatTheReceiverGivesBackIntact()
        {
            InterleavingQueueSender sender = new InterleavingQueueSender();
            InterleavingQueueReceiver receiver = new InterleavingQueueReceiver();
            byte[][] first = PacketSet(10, 3);
            byte[][] second = PacketSet(20, 2);
            sender.PushPackets(first);
            sender.PushPackets(second);

            long[] setIds = new long[5];
            for (int i = 0; i < 5; i++)
            {
                byte[] packet = sender.PopPacket();
                InterleavingPacket decoded = new InterleavingPacket();
                decoded.Decode(packet);
                setIds[i] = decoded.PacketSetId;
                receiver.PushPacket(packet);
            }
            Assert.Null(sender.PopPacket());
            Assert.Equal(new long[] { 0, 1, 0, 1, 0 }, setIds);

            Assert.Equal(first, receiver.PopPackets());
            Assert.Equal(second, receiver.PopPackets());
            Assert.Null(receiver.PopPackets());
        }

        [Fact]
        public void ReceiverWithALossRateWaitsForMoreThanThatShareOfASet()
        {
            InterleavingQueueSender sender = new InterleavingQueueSender();
            InterleavingQueueReceiver receiver = new InterleavingQueueReceiver(0.5f);
            sender.PushPackets(PacketSet(0, 4));

            receiver.PushPacket(sender.PopPacket());
            receiver.PushPacket(sender.PopPacket());
            Assert.Null(receiver.PopPackets());
            receiver.PushPacket(sender.PopPacket());
            Assert.Equal(3, receiver.PopPackets().Length);
        }
    }
}
