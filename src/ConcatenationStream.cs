/*
 * Sends and receives whole byte arrays over a stream, one length-prefixed ConcatenationPacket per
 * call with nothing kept between calls. A Read at the end of the stream yields an empty array, and
 * a null passed to Write reaches the reader as an empty array.
 */
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace ScreenTransfer
{
    class ConcatenationStream
    {
        private Stream channel;//source

        public ConcatenationStream(Stream channel)
        {
            this.channel = channel;
        }
        public byte[] Read()
        {
            ConcatenationPacket packet = new ConcatenationPacket();
            packet.Decode(channel);
            return packet.Data;//복호화
        }

        public void Write(byte[] data)
        {
            ConcatenationPacket packet = new ConcatenationPacket();
            packet.Data = data;
            packet.Encode(channel);
        }
    }
}
