using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace ScreenTransfer.Tests
{
    public class ScreenUpdateTests
    {
        static readonly Color[] BlockColors = { Color.Red, Color.Lime, Color.Blue };

        /// <summary>
        /// Draws a 16-pixel-high strip of `blocks` blocks side by side, block i filled with
        /// BlockColors[firstBlock + i], so firstBlock + blocks may not exceed 3.
        /// </summary>
        static byte[] Png(int firstBlock, int blocks)
        {
            using (Bitmap strip = new Bitmap(16 * blocks, 16, PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(strip))
            using (MemoryStream png = new MemoryStream())
            {
                for (int i = 0; i < blocks; i++)
                {
                    g.FillRectangle(new SolidBrush(BlockColors[firstBlock + i]), 16 * i, 0, 16, 16);
                }
                strip.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        /// <summary>
        /// A 64x32 screen in 16-pixel blocks, 4 by 2; blocks 1 and 2 of the first row and block 0
        /// of the second have changed, and their pixels come in the given strips.
        /// </summary>
        static byte[] ChangeSet(params byte[][] strips)
        {
            MemoryStream set = new MemoryStream();
            BinaryWriter w = new BinaryWriter(set);
            // Placeholder for the set's total length, written over once the strips are in.
            w.Write(0);
            w.Write((short)16);
            w.Write((short)16);
            w.Write((short)strips.Length);
            w.Write((short)1);
            // Four blocks per row; Decode asserts that the change stride comes back as 4.
            w.Write((short)4);
            w.Write((byte)0x16);
            foreach (byte[] strip in strips)
            {
                // Each strip is prefixed with its byte length.
                w.Write(strip.Length);
                w.Write(strip);
            }
            byte[] data = set.ToArray();
            // The length counts the whole set, header included, so decoding with a length past the
            // bytes given must fail.
            BitConverter.GetBytes(data.Length).CopyTo(data, 0);
            return data;
        }

        static RawBitmap Decode(byte[] set, int length)
        {
            RawBitmap changes;
            int drawBlockSize, compressedBlockSize, changeStride;
            int[] changeMap;
            ScreenUpdate.DecompressChangeSet(set, 0, length, out changes, out drawBlockSize, out compressedBlockSize, out changeMap, out changeStride);
            if (changes == null)
                return null;
            Assert.Equal(4, changeStride);
            // 64x32 is the 4 by 2 blocks of 16 pixels that the set describes.
            RawBitmap screen = new RawBitmap(64, 32, PixelFormat.Format32bppRgb);
            ScreenUpdate.DrawChanges(changes, screen, changeMap, compressedBlockSize, drawBlockSize);
            changes.Dispose();
            return screen;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DecodedChangesAreDrawnOnExactlyTheChangedBlocks(bool severalStrips)
        {
            // One three-block strip and three one-block strips must draw the same screen.
            byte[] set = severalStrips ? ChangeSet(Png(0, 1), Png(1, 1), Png(2, 1)) : ChangeSet(Png(0, 3));
            using (RawBitmap screen = Decode(set, set.Length))
            {
                Color[,] expected = { { Color.Black, Color.Red, Color.Lime, Color.Black }, { Color.Blue, Color.Black, Color.Black, Color.Black } };
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // Only RGB is compared, because the top byte of a 32bppRgb pixel carries
                        // no colour.
                        int pixel = Marshal.ReadInt32(screen.Scan0 + y * screen.Stride + x * 4) & 0xFFFFFF;
                        Assert.Equal(expected[y / 16, x / 16].ToArgb() & 0xFFFFFF, pixel);
                    }
                }
            }
        }

        [Theory]
        [InlineData(8, 16)]
        [InlineData(6, 4)]
        public void ABlockIsScaledFromItsCompressedToItsDrawnSize(int compressed, int drawn)
        {
            using (RawBitmap source = new RawBitmap(BitmapToolsTests.Numbered(compressed, compressed, PixelFormat.Format32bppRgb)))
            using (RawBitmap screen = new RawBitmap(drawn, drawn, PixelFormat.Format32bppRgb))
            {
                ScreenUpdate.DrawChanges(source, screen, new[] { 1 }, compressed, drawn);
                // Truncation picks the nearest lower source pixel. With 8 drawn as 16 the scale is
                // 0.5, so drawn x 5 takes source x 2. With 6 drawn as 4 it is 1.5, so drawn x 3
                // takes source x 4.
                double scale = (double)compressed / drawn;
                for (int y = 0; y < drawn; y++)
                {
                    for (int x = 0; x < drawn; x++)
                    {
                        Assert.Equal(BitmapToolsTests.Rgb((int)(x * scale), (int)(y * scale)), BitmapToolsTests.Rgb(screen, x, y));
                    }
                }
            }
        }

        [Fact]
        public void EmptyTruncatedOrMalformedSets()
        {
            byte[] set = ChangeSet(Png(0, 3));
            // A zero length yields no changes rather than an error.
            Assert.Null(Decode(set, 0));
            // Nine bytes end inside the 15-byte header.
            Assert.Throws<InvalidDataException>(() => Decode(set, 9));
            byte[] truncated = new byte[set.Length - 10];
            Array.Copy(set, truncated, truncated.Length);
            Assert.Throws<InvalidDataException>(() => Decode(truncated, truncated.Length));
            // A count past the given length, and a set with no strip.
            Assert.Throws<InvalidDataException>(() => Decode(set, set.Length - 1));
            byte[] noStrip = ChangeSet();
            Assert.Throws<InvalidDataException>(() => Decode(noStrip, noStrip.Length));
        }

        [Fact]
        public void DrawChangesRefusesAShortMapOrAZeroBlockSize()
        {
            using (RawBitmap source = new RawBitmap(16, 16, PixelFormat.Format32bppRgb))
            using (RawBitmap screen = new RawBitmap(64, 32, PixelFormat.Format32bppRgb))
            {
                // A 64x32 screen in 16-pixel blocks needs 8 map entries, so 7 is too short.
                Assert.Throws<InvalidDataException>(() => ScreenUpdate.DrawChanges(source, screen, new int[7], 16, 16));
                Assert.Throws<InvalidDataException>(() => ScreenUpdate.DrawChanges(source, screen, new int[8], 0, 16));
            }
        }
    }
}
