/*
 * Wraps one payload with its set id, creation time, index and set count so the receiver can
 * regroup the packets of a set. Encode and Decode share one little-endian layout: set id (8
 * bytes), time (8), index (4), count (4), then the payload with no length prefix. The header is 24
 * bytes, so a 1000-byte payload encodes to 1024 bytes.
 */
using System;
using System.Linq;

using System.IO;

namespace ScreenTransfer
{
    class InterleavingPacket
    {
        private Int64 time;
        private Int64 packetSetId;
        private Int32 packetCount;
        private Int32 packetIndex;
        private byte[] data;

        /// <summary>
        /// Fields stay zero until Decode fills them.
        /// </summary>
        public InterleavingPacket()
        {
        }

        public InterleavingPacket(long time, long packetSetId, int packetCount, int packetIndex)
        {
            this.time = time;
            this.packetSetId = packetSetId;
            this.packetCount = packetCount;
            this.packetIndex = packetIndex;
        }

        public Int64 PacketSetId
        {
            get
            {
                return this.packetSetId;
            }
            set
            {
                this.packetSetId = value;
            }
        }

        public Int32 PacketCount
        {
            get
            {
                return this.packetCount;
            }
            set
            {
                this.packetCount = value;
            }
        }

        public Int32 PacketIndex
        {
            get
            {
                return this.packetIndex;
            }
        }

        public byte[] PacketData
        {
            get
            {
                return this.data;
            }
            set
            {
                this.data = value;
            }
        }

        public byte[] Encode()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(this.packetSetId);
            writer.Write(this.time);
            writer.Write(this.packetIndex);
            writer.Write(this.packetCount);
            // Writes the raw bytes with no length prefix; Decode recovers the payload as
            // everything after the header.
            writer.Write(this.data);
            writer.Flush();
            stream.Flush();
            return stream.ToArray();
        }

        public void Decode(byte[] buffer)
        {
            // Reads fields in the exact order Encode writes them; changing one side alone breaks
            // every packet.
            BinaryReader reader = new BinaryReader(new MemoryStream(buffer));
            this.packetSetId = reader.ReadInt64();
            this.time = reader.ReadInt64();
            this.packetIndex = reader.ReadInt32();
            this.packetCount = reader.ReadInt32();
            // The payload is everything from the current position to the end of the buffer, so a
            // header-only buffer gives an empty payload.
            this.data = reader.ReadBytes((int)reader.BaseStream.Length - (int)reader.BaseStream.Position);
        }
    }
}
