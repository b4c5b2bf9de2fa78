using System.Linq;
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
        public void ReceiverReleasesASetOnceAllButItsLossRateHasArrivedInIndexOrder()
        {
            InterleavingQueueSender sender = new InterleavingQueueSender();
            InterleavingQueueReceiver receiver = new InterleavingQueueReceiver(0.25f);
            byte[][] set = PacketSet(0, 4);
            sender.PushPackets(set);
            byte[][] sent = { sender.PopPacket(), sender.PopPacket(), sender.PopPacket() };

            receiver.PushPacket(sent[2]);
            receiver.PushPacket(sent[0]);
            Assert.Null(receiver.PopPackets());
            receiver.PushPacket(sent[1]);
            Assert.Equal(set.Take(3), receiver.PopPackets());
        }
    }
}
