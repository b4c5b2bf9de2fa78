using System;
using System.Collections.Generic;

namespace ScreenTransfer
{
    class InterleavingQueueSender
    {
        private static Int64 PacketSetIdGeneratorSequence;
        private SortedList<long, Queue<InterleavingPacket>> packetQueue;

        public InterleavingQueueSender()
        {
            InterleavingQueueSender.PacketSetIdGeneratorSequence = 0;
            this.packetQueue = new SortedList<long, Queue<InterleavingPacket>>();
        }

        private static long GetCurrentTimeMilliSecond()
        {
            return DateTime.Now.Ticks / 10000;
        }

        public byte[] PopPacket()
        {
            return null;
        }

        public void PushPackets(byte[][] packets)
        {
            long time = GetCurrentTimeMilliSecond();
            Queue<InterleavingPacket> packetQueue = new Queue<InterleavingPacket>(packets.Length);
            for (int i = 0; i < packets.Length; i++)
            {
                InterleavingPacket interleavingPacket = new InterleavingPacket(PacketSetIdGeneratorSequence, time, i, packets.Length);
                packetQueue.Enqueue(interleavingPacket);
            }
            this.packetQueue.Add(InterleavingQueueSender.PacketSetIdGeneratorSequence, packetQueue);
            InterleavingQueueSender.PacketSetIdGeneratorSequence = (InterleavingQueueSender.PacketSetIdGeneratorSequence + 1);
        }
    }
}
