/*
 * Collects decoded packets into per-set queues keyed and sorted by set id. Each PushPacket decodes
 * one buffer and adds it to its set's queue, creating that queue on the set's first packet.
 * PopPackets hands back the payloads of the lowest-id set that has enough packets and drops that
 * set, so each call returns at most one set. A set that never reaches the threshold stays queued,
 * and a packet arriving after its set was returned starts a new entry for that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScreenTransfer
{
    class InterleavingQueueReceiver
    {
        /// <summary>
        /// The share of a set that may be missing; the parameterless constructor leaves it 0, so
        /// every packet of a set is then required.
        /// </summary>
        private float expectedPacketSetLossRate;
        private SortedList<long, Queue<InterleavingPacket>> packetQueue;

        public InterleavingQueueReceiver() {
            packetQueue = new SortedList<long, Queue<InterleavingPacket>>();
        }
        public InterleavingQueueReceiver(float aExpectedPacketSetLossRate) {
            expectedPacketSetLossRate = aExpectedPacketSetLossRate;
            packetQueue = new SortedList<long, Queue<InterleavingPacket>>();
        }

        private static long GetCurrentTimeMilliSecond()
        {
            // Ticks are 100-nanosecond units, so dividing by 10000 gives milliseconds.
            return DateTime.Now.Ticks / 10000;
        }

        public byte[][] PopPackets()
        {
            foreach (long key in packetQueue.Keys)
            {
                Queue<InterleavingPacket> q = this.packetQueue[key];
                // The set size comes from the first packet's PacketCount; duplicates of a packet
                // are each counted toward the received number.
                float qSize = this.packetQueue[key].Peek().PacketCount;
                // With a loss rate of 0.25 and 8 packets in the set, 6 received gives 6/8 = 0.75,
                // which meets 1 - 0.25 and releases the set.
                if( this.packetQueue[key].Count / qSize >= 1 - this.expectedPacketSetLossRate )
                {
                    // The result holds only the payloads received, ordered by PacketIndex, so its
                    // length is the received count rather than PacketCount.
                    InterleavingPacket[] packetsPopup = q.OrderBy(p => p.PacketIndex).ToArray();
                    byte[][] packetData = new byte[packetsPopup.Length][];
                    for (int i=0; i < packetsPopup.Length; i++)
                    {
                        packetData[i] = packetsPopup[i].PacketData;
                    }
                    // Returning right after Remove keeps the enumeration over Keys from continuing
                    // after the list changes.
                    this.packetQueue.Remove(key);
                    return packetData;
                }
            }
            return null;
        }

        public void PushPacket(byte[] packet)
        {
            InterleavingPacket interleavingPacket = new InterleavingPacket();
            interleavingPacket.Decode(packet);
            Queue<InterleavingPacket> interleavingPacketQueue = null;
            if (!(this.packetQueue.TryGetValue(interleavingPacket.PacketSetId, out interleavingPacketQueue))) 
            {
                interleavingPacketQueue = new Queue<InterleavingPacket>(interleavingPacket.PacketCount);
                this.packetQueue.Add(interleavingPacket.PacketSetId, interleavingPacketQueue);
            }
            interleavingPacketQueue.Enqueue(interleavingPacket);
        }
    }
}
