using System;
using System.IO;
using System.Linq;
using ScreenTransfer.Packets;
using Xunit;

namespace ScreenTransfer.Tests
{
    public class PacketTests
    {
        [Fact]
        public void MessagesBackToBackDecodeByTheLengthsReturned()
        {
            byte[] withIp = ConnectNotice.Encode(ConnectNoticeType.Disconnect, "127.0.0.1", 1920, -1080);
            byte[] cursor = CursorPosition.Encode(-5, 70000);
            byte[] withoutIp = ConnectNotice.Encode(ConnectNoticeType.Connect, null, 800, 600);
            byte[] buffer = withIp.Concat(cursor).Concat(withoutIp).ToArray();

            ConnectNoticeType type = ConnectNoticeType.Connect;
            string ip = null;
            short width = 0, height = 0;
            int offset = ConnectNotice.Decode(buffer, 0, buffer.Length, ref type, ref ip, ref width, ref height);
            Assert.Equal(17, offset);
            Assert.Equal(new object[] { ConnectNoticeType.Disconnect, "127.0.0.1", (short)1920, (short)-1080 }, new object[] { type, ip, width, height });

            int x, y;
            offset += CursorPosition.Decode(buffer, offset, buffer.Length - offset, out x, out y);
            Assert.Equal(new[] { -5, 70000 }, new[] { x, y });

            offset += ConnectNotice.Decode(buffer, offset, buffer.Length - offset, ref type, ref ip, ref width, ref height);
            Assert.Equal(buffer.Length, offset);
            Assert.Equal(new object[] { ConnectNoticeType.Connect, null, (short)800, (short)600 }, new object[] { type, ip, width, height });
        }

        [Fact]
        public void WrongTagOrShortBufferIsRefused()
        {
            byte[] notice = ConnectNotice.Encode(ConnectNoticeType.Connect, null, 800, 600);
            byte[] cursor = CursorPosition.Encode(1, 2);
            ConnectNoticeType type = ConnectNoticeType.Connect;
            string ip = null;
            short width = 0, height = 0;
            int x, y;

            Assert.Throws<InvalidDataException>(() => ConnectNotice.Decode(cursor, 0, cursor.Length, ref type, ref ip, ref width, ref height));
            Assert.Throws<InvalidDataException>(() => ConnectNotice.Decode(notice, 0, 7, ref type, ref ip, ref width, ref height));
            Assert.Throws<InvalidDataException>(() => ConnectNotice.Decode(notice, 0, 0, ref type, ref ip, ref width, ref height));
            Assert.Throws<InvalidDataException>(() => CursorPosition.Decode(notice, 0, notice.Length, out x, out y));
            Assert.Throws<InvalidDataException>(() => CursorPosition.Decode(cursor, 0, 8, out x, out y));
        }

        /// <summary>
        /// Hands out at most three bytes a read, as a network stream may.
        /// </summary>
        class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] buffer) : base(buffer)
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, Math.Min(count, 3));
            }
        }

        [Fact]
        public void ConcatenationStreamReadsBackEachMessageInOrder()
        {
            MemoryStream channel = new MemoryStream();
            ConcatenationStream writer = new ConcatenationStream(channel);
            byte[][] messages = { new byte[] { 1, 2, 3 }, new byte[0], Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray() };
            foreach (byte[] message in messages)
            {
                writer.Write(message);
            }

            ConcatenationStream reader = new ConcatenationStream(new TrickleStream(channel.ToArray()));
            foreach (byte[] message in messages)
            {
                Assert.Equal(message, reader.Read());
            }
        }
    }
}
