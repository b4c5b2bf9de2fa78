/*
 * Splits outgoing packet sets into single packets and hands them out interleaved across sets, so
 * neighbouring packets come from different sets. PushPackets gives a whole array one set id and
 * one timestamp and queues it with indexes 0..n-1. PopPacket walks the sets in turn starting after
 * the set it served last.
 */
using System;
using System.Collections.Generic;

namespace ScreenTransfer
{
    class InterleavingQueueSender
    {
        private Int64 PacketSetIdGeneratorSequence;
        private SortedList<long, Queue<InterleavingPacket>> packetQueue;
        /// <summary>
        /// Id of the set served last plus one; PopPacket serves the first queued set with an id at
        /// least this large.
        /// </summary>
        private long nextPacketSetId;

        public InterleavingQueueSender()
        {
            this.PacketSetIdGeneratorSequence = 0;
            this.packetQueue = new SortedList<long, Queue<InterleavingPacket>>();
        }

        private static long GetCurrentTimeMilliSecond()
        {
            // Ticks are 100-nanosecond units, so dividing by 10000 gives milliseconds.
            return DateTime.Now.Ticks / 10000;
        }

        /// <summary>
        /// Hands out one packet from each queued set in turn, in set-id order, each set's packets
        /// in index order; a set leaves the queue with its last packet. Null when nothing is queued.
        /// </summary>
        public byte[] PopPacket()
        {
            if (this.packetQueue.Count == 0)
                return null;
            int index = 0;
            // With sets 0 (three packets) and 1 (two packets), successive calls return set/index
            // 0/0, 1/0, 0/1, 1/1, then 0/2.
            while (index < this.packetQueue.Count && this.packetQueue.Keys[index] < this.nextPacketSetId)
            {
                index++;
            }
            // No set at or after nextPacketSetId remains, so the walk wraps to the lowest id.
            if (index == this.packetQueue.Count)
                index = 0;
            long packetSetId = this.packetQueue.Keys[index];
            Queue<InterleavingPacket> packetQueue = this.packetQueue.Values[index];
            InterleavingPacket interleavingPacket = packetQueue.Dequeue();
            if (packetQueue.Count == 0)
                this.packetQueue.RemoveAt(index);
            this.nextPacketSetId = packetSetId + 1;
            return interleavingPacket.Encode();
        }

        public void PushPackets(byte[][] packets)
        {
            long time = GetCurrentTimeMilliSecond();
            Queue<InterleavingPacket> packetQueue = new Queue<InterleavingPacket>(packets.Length);
            for (int i = 0; i < packets.Length; i++)
            {
                // All packets of one call share the same time and set id and carry the array
                // length as their count.
                InterleavingPacket interleavingPacket = new InterleavingPacket(time, PacketSetIdGeneratorSequence, packets.Length, i);
                interleavingPacket.PacketData = packets[i];
                packetQueue.Enqueue(interleavingPacket);
            }
            this.packetQueue.Add(this.PacketSetIdGeneratorSequence, packetQueue);
            // Ids rise by one per pushed set, so SortedList order matches push order.
            this.PacketSetIdGeneratorSequence = (this.PacketSetIdGeneratorSequence + 1);
        }
    }
}
