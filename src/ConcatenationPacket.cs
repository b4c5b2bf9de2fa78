/*
 * Frames one byte array on a stream as an 8-byte Int64 length in BitConverter's byte order
 * followed by the bytes, so a 10-byte array takes 18 bytes.
 */
using System;
using System.Text;

using System.IO;

namespace ScreenTransfer
{
    class ConcatenationPacket
    {
        private Int64 size;
        private byte[] data;

        public byte[] Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
                // Keeps size equal to the array length, 0 for null, so Encode writes a matching
                // header.
                if (data != null) size = data.Length;
                else size = 0;
            }
        }

        public void Decode(Stream source)
        {
            byte[] cc = new byte[8];
            // If the stream ends before 8 bytes arrive, the missing header bytes stay zero in cc.
            ReadPayload(source, cc.Length).CopyTo(cc, 0);
            size = BitConverter.ToInt64(cc, 0);
            // A negative length is read as 0; after reading, size becomes the number of bytes
            // actually received, which is lower if the stream ended early.
            if (size < 0) size = 0;
            data = ReadPayload(source, size);
            size = data.Length;
        }

        /// <summary>
        /// Reads in chunks of at most SocketReceiveBufferSize bytes until length bytes are gathered
        /// or Read returns 0, returning whatever arrived.
        /// </summary>
        private static byte[] ReadPayload(Stream source, long length)
        {
            MemoryStream payload = new MemoryStream();
            byte[] chunk = new byte[Common.SocketReceiveBufferSize];
            long remaining = length;
            while (remaining > 0)
            {
                int read = source.Read(chunk, 0, (int)Math.Min(chunk.Length, remaining));
                if (read <= 0) break;
                payload.Write(chunk, 0, read);
                remaining -= read;
            }
            return payload.ToArray();
        }

        public void Encode(Stream source)
        {
            byte[] cc = BitConverter.GetBytes(this.size);
            source.Write(cc, 0, cc.Length);
            // Null data writes only the zero-length header.
            if (data != null)
                source.Write(this.data, 0, this.data.Length);
        }
    }
}
