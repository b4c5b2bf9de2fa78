using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace ScreenTransfer.Tests
{
    public unsafe class BitmapToolsTests
    {
        /// <summary>
        /// Each pixel's colour names its place: red is x, green is y.
        /// </summary>
        internal static Bitmap Numbered(int width, int height, PixelFormat format)
        {
            Bitmap b = new Bitmap(width, height, format);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    b.SetPixel(x, y, Color.FromArgb(255, x, y, 9));
                }
            }
            return b;
        }

        internal static int Rgb(RawBitmap b, int x, int y)
        {
            return Marshal.ReadInt32(b.Scan0 + y * b.Stride + x * Image.GetPixelFormatSize(b.PixelFormat) / 8) & 0xFFFFFF;
        }

        internal static int Rgb(int x, int y)
        {
            return Color.FromArgb(x, y, 9).ToArgb() & 0xFFFFFF;
        }

        [Theory]
        [InlineData(PixelFormat.Format32bppArgb)]
        [InlineData(PixelFormat.Format24bppRgb)]
        public void CopyAndResizeCopiesIntoTheAreaOrScalesIt(PixelFormat format)
        {
            using (Bitmap source = Numbered(8, 8, format))
            using (RawBitmap copy = new RawBitmap(16, 16, PixelFormat.Format32bppRgb))
            using (RawBitmap half = new RawBitmap(4, 4, PixelFormat.Format32bppRgb))
            {
                BitmapTools.CopyAndResizeBitmap(source, copy, new Rectangle(4, 2, 8, 8));
                for (int y = 0; y < 16; y++)
                {
                    for (int x = 0; x < 16; x++)
                    {
                        bool inside = x >= 4 && x < 12 && y >= 2 && y < 10;
                        Assert.Equal(inside ? Rgb(x - 4, y - 2) : 0, Rgb(copy, x, y));
                    }
                }

                // A source area clamped to 4 columns fills only 4 of the 8 destination columns.
                using (RawBitmap clamped = new RawBitmap(8, 8, PixelFormat.Format32bppRgb))
                {
                    BitmapTools.CopyAndResizeBitmap(source, new Rectangle(4, 0, 8, 8), clamped, new Rectangle(0, 0, 8, 8));
                    for (int y = 0; y < 8; y++)
                    {
                        for (int x = 0; x < 8; x++)
                        {
                            Assert.Equal(x < 4 ? Rgb(x + 4, y) : 0, Rgb(clamped, x, y));
                        }
                    }
                }

                BitmapTools.CopyAndResizeBitmap(source, half, new Rectangle(0, 0, 4, 4));
                for (int y = 0; y < 4; y++)
                {
                    for (int x = 0; x < 4; x++)
                    {
                        Assert.Equal(Rgb(2 * x, 2 * y), Rgb(half, x, y));
                    }
                }

                // 8 into 10: output pixel d reads source pixel (int)(d * 0.8), across and down.
                foreach (PixelFormat upFormat in new[] { PixelFormat.Format32bppRgb, format })
                {
                    using (RawBitmap up = new RawBitmap(10, 10, upFormat))
                    {
                        BitmapTools.CopyAndResizeBitmap(source, up, new Rectangle(0, 0, 10, 10));
                        for (int y = 0; y < 10; y++)
                        {
                            for (int x = 0; x < 10; x++)
                            {
                                Assert.Equal(Rgb((int)(x * 0.8), (int)(y * 0.8)), Rgb(up, x, y));
                            }
                        }
                    }
                }
            }
        }

        [Fact]
        public void ResizeAndShrinkMethodsSampleTheSourcePixels()
        {
            using (Bitmap source = Numbered(8, 8, PixelFormat.Format32bppArgb))
            using (Bitmap slow = new Bitmap(4, 4, PixelFormat.Format32bppArgb))
            using (RawBitmap raw = new RawBitmap(8, 8, PixelFormat.Format32bppArgb))
            using (RawBitmap quick = new RawBitmap(4, 4, PixelFormat.Format32bppArgb))
            using (RawBitmap byTwo = new RawBitmap(4, 4, PixelFormat.Format32bppArgb))
            using (RawBitmap byFour = new RawBitmap(2, 2, PixelFormat.Format32bppArgb))
            {
                BitmapTools.CopyBitmap(source, raw);
                BitmapTools.ResizeBitmapQuick(source, quick);
                BitmapTools.ShrinkBitmapBy2Slow(source, slow);
                BitmapTools.ShrinkBitmapBy2Quick((void*)raw.Scan0, raw.Stride, raw.Size, (void*)byTwo.Scan0, byTwo.Stride, byTwo.Size, raw.PixelFormat);
                BitmapTools.ShrinkBitmapBy4Quick((void*)raw.Scan0, raw.Stride, raw.Size, (void*)byFour.Scan0, byFour.Stride, byFour.Size, raw.PixelFormat);
                for (int y = 0; y < 4; y++)
                {
                    for (int x = 0; x < 4; x++)
                    {
                        Assert.Equal(Rgb(2 * x, 2 * y), Rgb(quick, x, y));
                        Assert.Equal(Rgb(2 * x, 2 * y), slow.GetPixel(x, y).ToArgb() & 0xFFFFFF);
                        Assert.Equal(Rgb(2 * x, 2 * y), Rgb(byTwo, x, y));
                        if (x < 2 && y < 2)
                            Assert.Equal(Rgb(4 * x, 4 * y), Rgb(byFour, x, y));
                    }
                }
            }
        }

        [Fact]
        public void BilinearAndSmoothShrinkBlendNeighbours()
        {
            // Grey levels 40 * x + 8 * y, so a 2x2 block's average and the midpoints are whole.
            using (Bitmap source = new Bitmap(5, 5, PixelFormat.Format32bppArgb))
            using (RawBitmap raw = new RawBitmap(5, 5, PixelFormat.Format32bppArgb))
            using (RawBitmap bilinear = new RawBitmap(2, 2, PixelFormat.Format32bppArgb))
            using (RawBitmap smooth = new RawBitmap(2, 2, PixelFormat.Format32bppArgb))
            using (RawBitmap wider = new RawBitmap(10, 2, PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < 5; y++)
                {
                    for (int x = 0; x < 5; x++)
                    {
                        int v = 40 * x + 8 * y;
                        source.SetPixel(x, y, Color.FromArgb(255, v, v, v));
                    }
                }
                BitmapTools.CopyBitmap(source, raw);
                // 5 into 2 puts output (1,1) at source (2.5, 2.5): half of each neighbour.
                BitmapTools.ResizeBitmapBilinear(source, bilinear);
                Assert.Equal(Color.FromArgb(120, 120, 120).ToArgb() & 0xFFFFFF, Rgb(bilinear, 1, 1));
                // 5 into 10 across puts output (2,0) at source (1.0, 0.0), a whole position: that
                // pixel alone.
                BitmapTools.ResizeBitmapBilinear(source, wider);
                Assert.Equal(Color.FromArgb(40, 40, 40).ToArgb() & 0xFFFFFF, Rgb(wider, 2, 0));
                // Output (1,0) averages source (2..3, 0..1).
                BitmapTools.ShrinkBitmapBy2Smooth((void*)raw.Scan0, raw.Stride, raw.Size, (void*)smooth.Scan0, smooth.Stride, smooth.Size, raw.PixelFormat);
                Assert.Equal(Color.FromArgb(104, 104, 104).ToArgb() & 0xFFFFFF, Rgb(smooth, 1, 0));
            }
        }

        [Fact]
        public void ChangesAreFoundInsideTheAreaOnly()
        {
            using (Bitmap a = new Bitmap(16, 16, PixelFormat.Format32bppArgb))
            using (Bitmap b = new Bitmap(16, 16, PixelFormat.Format32bppArgb))
            using (RawBitmap ra = new RawBitmap(16, 16, PixelFormat.Format32bppArgb))
            using (RawBitmap rb = new RawBitmap(16, 16, PixelFormat.Format32bppArgb))
            {
                b.SetPixel(10, 10, Color.White);
                BitmapTools.CopyBitmap(a, ra);
                BitmapTools.CopyBitmap(b, rb);
                Rectangle around = new Rectangle(8, 8, 4, 4);
                Rectangle away = new Rectangle(0, 0, 8, 16);
                byte* pa = (byte*)ra.Scan0, pb = (byte*)rb.Scan0;

                Assert.True(BitmapTools.HasChanged(pa, pb, ra.Stride, ra.Size, around, 4));
                Assert.False(BitmapTools.HasChanged(pa, pb, ra.Stride, ra.Size, away, 4));
                Assert.True(BitmapTools.HasChangedNative(pa, pb, ra.Stride, ra.Size, around, 4));
                Assert.False(BitmapTools.HasChangedNative(pa, pb, ra.Stride, ra.Size, away, 4));
                // Away first: libgdiplus writes an offset area back misplaced when it is unlocked.
                Assert.False(BitmapTools.HasChangedSlow(a, b, away));
                Assert.True(BitmapTools.HasChangedSlow(a, b, around));
                using (Bitmap small = new Bitmap(8, 8, PixelFormat.Format32bppArgb))
                {
                    Assert.Throws<InvalidDataException>(() => BitmapTools.HasChangedSlow(a, small, around));
                }
            }
        }

        [Fact]
        public void DrawBitmapBlendsByTheSourceAlpha()
        {
            using (Bitmap overlay = new Bitmap(4, 4, PixelFormat.Format32bppArgb))
            using (Bitmap screen = new Bitmap(8, 8, PixelFormat.Format32bppArgb))
            using (RawBitmap a = new RawBitmap(4, 4, PixelFormat.Format32bppArgb))
            using (RawBitmap b = new RawBitmap(8, 8, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(overlay)) g.Clear(Color.FromArgb(128, 255, 0, 0));
                using (Graphics g = Graphics.FromImage(screen)) g.Clear(Color.Blue);
                BitmapTools.CopyBitmap(overlay, a);
                BitmapTools.CopyBitmap(screen, b);

                BitmapTools.DrawBitmap(a, new Rectangle(0, 0, 4, 4), b, new Rectangle(2, 2, 4, 4));
                // Alpha 128 is about half red over blue; the destination keeps its own alpha.
                Assert.Equal(Color.FromArgb(255, 128, 0, 127).ToArgb(), Marshal.ReadInt32(b.Scan0 + 3 * b.Stride + 3 * 4));
                Assert.Equal(Color.Blue.ToArgb(), Marshal.ReadInt32(b.Scan0 + 1 * b.Stride + 1 * 4));

                using (RawBitmap rgb24 = new RawBitmap(4, 4, PixelFormat.Format24bppRgb))
                {
                    Assert.Throws<NotSupportedException>(() => BitmapTools.DrawBitmap(rgb24, new Rectangle(0, 0, 4, 4), b, new Rectangle(0, 0, 4, 4)));
                }
            }
        }

        [Fact]
        public void RefittedSizeKeepsTheRatio()
        {
            Assert.Equal(new Size(1440, 1080), BitmapTools.GetRefittedSize(new Size(1920, 1080), new Size(800, 600)));
            Assert.Equal(new Size(800, 450), BitmapTools.GetRefittedSize(new Size(800, 600), new Size(1920, 1080)));
        }
    }
}
