using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Drawing.Drawing2D;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using g=ScreenTransfer.Language.LanguageHelper;

namespace ScreenTransfer
{
  /// <summary>
  /// A set of functions to manipulate bitmaps in various ways at
  /// maximum speed.
  /// </summary>
  class BitmapTools
  {
    /// <summary>
    /// Copies and resizes a bitmap the full size of the source bitmap to
    /// the destination bitmap with the specified area.
    /// </summary>
    /// <param name="a">Source image</param>
    /// <param name="b">Destination bitmap</param>
    /// <param name="e">Destination area</param>
    public static void CopyAndResizeBitmap(Bitmap a, RawBitmap b, Rectangle e)
    {
      CopyAndResizeBitmap(a, new Rectangle(0, 0, a.Width, a.Height), b, e);
    }

    public static void CopyAndResizeBitmap(Bitmap a, Rectangle source,
      RawBitmap b, Rectangle destination)
    {
      // The whole bitmap is locked, whatever the source area. The RawBitmap below only wraps the
      // locked memory, so it must not be used after UnlockBits.
      BitmapData d = a.LockBits(new Rectangle(
        0, 0, a.Width, a.Height), ImageLockMode.ReadOnly, a.PixelFormat);

      // Source coordinates stay relative to the full bitmap, because the locked area starts at
      // 0,0.
      CopyAndResizeBitmap(new RawBitmap(d.Width, d.Height, d.Stride, d.PixelFormat, 
        d.Scan0), source, b, destination);

      a.UnlockBits(d);
    }

    /// <summary>
    /// Copies and resizes a bitmap the full size of the source bitmap to
    /// the destination bitmap with the specified area.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <param name="e"></param>
    public static void CopyAndResizeBitmap(RawBitmap a, RawBitmap b, Rectangle e)
    {
      CopyAndResizeBitmap(a, new Rectangle(0, 0, a.Width, a.Height), b, e);
    }

    /// <summary>
    /// Copies and resizes part of a bitmap to a new bitmap at
    /// maximum speed.
    /// </summary>
    /// <param name="a">Source image</param>
    /// <param name="source">Source area in source image</param>
    /// <param name="b">Destination image</param>
    /// <param name="destination">Destination area</param>
    public static unsafe void CopyAndResizeBitmap(RawBitmap a, Rectangle source,
      RawBitmap b, Rectangle destination)
    {
      int i;
      int ii;
      int d;
      // The scale factors are taken before the rectangles are clamped below. For example, 1920
      // source pixels into 960 gives xs = 2.0, so every second column is sampled.
      double xs = (double)source.Width / destination.Width;
      double ys = (double)source.Height / destination.Height;
      // The truncated ratio is the step after the first pixel. It is also the seed for the offset
      // table.
      int xratio = (int)xs;

      byte* ap, bp;
      int[] aix;
      int* bix;

      // Clamping only shrinks the width and height so the area ends inside the bitmap. X and Y are
      // never moved.
      FixRectLimits(a, ref source);
      FixRectLimits(b, ref destination);

      // Pray that these are correct.
      int width = Math.Min(destination.Width, (int)(source.Width / xs));
      // The output is limited to what the clamped source can fill at the original scale. For
      // example, a 1000-wide source clamped to 900 at xs 2.0 gives at most 450 columns.
      int height = Math.Min(destination.Height, (int)(source.Height / ys));

      // Offsets
      byte* bixb;
      byte* rowBeginByte;
      int* bix2;
      int* rowBeginInt;
      int offset;

      // Fast RGB to RGB conversion
      int am = GetBytesPerPixel(a.PixelFormat);
      // Each pixel-format pair has its own branch. An unsupported format gives 0 here, and then no
      // branch runs and nothing is copied.
      int bm = GetBytesPerPixel(b.PixelFormat);

      // 4:4 bit blocks
      if (am == 4 && bm == 4)
      {
        int* ap4;
        int* bp4;
        // Stride is in bytes, and shifting by 2 turns it into a count of 32-bit pixels.
        rowBeginInt = (int*)a.Scan0 + (source.Y * (a.Stride >> 2) + source.X);
        bix = (int*)b.Scan0 + (destination.Y * (b.Stride >> 2) + destination.X);

        // Plain copy
        if (xs == 1.0 && ys == 1.0)
        {
          // We only need to copy the memory source.width merged with b's stride
          int bstride = b.Stride >> 2;
          int astride = a.Stride >> 2;
          // MemCpy takes a byte count, so this is 4 bytes per copied pixel.
          int size = width * 4;
          for (d = 0; d < height; d++)
          {
            Common.MemCpy.Invoke(bix + d * bstride, rowBeginInt + d * astride, size);
          }
          return;
        }

        // aix[d] is the step taken after pixel d. For xs 1.5, aix[0] = (int)1.5 - (int)0 = 1 and
        // aix[1] = (int)3.0 - (int)1.5 = 2. Over a row, these steps add up to (int)(d * xs).
        aix = new int[width]; // width values - we have maximum width values
        // Precalculate the x offsets.
        aix[0] = xratio;
        for (ii = 1; ii < width; ii++)
        {
          aix[ii] = (int)((ii + 1) * xs) - (int)(ii * xs);
        }

        for (i = 0; i < height; i++)
        {
          // Prefetch addresses, then calculate the y offset.
          bix2 = bix + i * (b.Stride >> 2);
          // Rows are picked by truncation (nearest neighbour). For ys 2.0, output row 3 reads
          // source row 6.
          offset = (int)(i * ys) * (a.Stride >> 2);

          // bp4 = address of first pixel in b's row
          // ap4 = address of first pixel in a's row
          bp4 = bix2;
          ap4 = rowBeginInt + offset;

          for (d = 0; d < width; d++)
          {
            *bp4++ = *ap4;
            ap4 += aix[d];
          }
        }
        return;
      }
      else if (am == 3 && bm == 4) // 3:4
      {
        int* bp4;
        rowBeginByte = (byte*)a.Scan0 + (source.Y * a.Stride + source.X * 3);
        bix = (int*)b.Scan0 + (destination.Y * (b.Stride >> 2) + destination.X);

        if (xs == 1.0 && ys == 1.0)
        {
          for (i = 0; i < height; i++)
          {
            // Multiplication binds tighter than the shift, so this is (i * Stride) >> 2, the row
            // start counted in ints.
            bp4 = bix + (i * b.Stride >> 2);
            ap = rowBeginByte + i * a.Stride;
            // Each 3-byte pixel is read as an int, so the fourth byte comes from the next pixel
            // and lands in the destination's top (alpha) byte. The last pixel is assembled from
            // three bytes so the read stays inside the row. Its top byte is 0.
            for (d = 0; d < width - 1; d++)
            {
              *bp4++ = *((int*)ap);
              ap += 3;
            }
            // Last pixel at the edge, we can't read 4 bytes ahead.
            *bp4 = ap[0] + (ap[1] << 8) + (ap[2] << 16);
          }
          return;
        }

        aix = new int[width]; // width values - we have max width values
        // Precalculate the x offsets.
        aix[0] = xratio * 3;
        for (ii = 1; ii < width; ii++)
        {
          aix[ii] = (int)((ii + 1) * xs) * 3 - (int)(ii * xs) * 3;
        }

        for (i = 0; i < height; i++)
        {
          // Prefetch addresses
          bp4 = bix + (i * b.Stride >> 2);
          offset = (int)(i * ys) * a.Stride;
          ap = rowBeginByte + offset;
          for (d = 0; d < width - 1; d++)
          {
            *bp4++ = *((int*)ap);
            ap += aix[d];
          }
          // Last pixel at the edge, we can't read 4 bytes ahead.
          *bp4 = ap[0] + (ap[1] << 8) + (ap[2] << 16);
        }
        return;
      }
      else if (am == 3 && bm == 3) // 3:3 bit blocks
      {
        rowBeginByte = (byte*)a.Scan0 + (source.Y * a.Stride + source.X * 3);
        bixb = (byte*)b.Scan0 + (destination.Y * b.Stride + destination.X * 3);

        if (xs == 1.0 && ys == 1.0)
        {
          for (i = 0; i < height; i++)
          {
            offset = i * b.Stride;
            bp = bixb + offset;
            ap = rowBeginByte + i * a.Stride;
            // Each 4-byte write spills one byte into the next pixel, and the next write covers it.
            // The final pixel is copied byte by byte so nothing is written past the row.
            for (d = 0; d < width - 1; d++)
            {
              *((int*)bp) = *((int*)ap);
              bp += 3; ap += 3;
            }
            // Last pixel at the edge, we can't move 4 pixels ahead.
            *bp++ = *ap++;
            *bp++ = *ap++;
            *bp++ = *ap++;
          }
          return;
        }

        aix = new int[width]; // width values - we have max width values
        // Precalculate the x offsets.
        aix[0] = xratio * 3;
        for (ii = 1; ii < width; ii++)
        {
          aix[ii] = (int)((ii + 1) * xs) * 3 - (int)(ii * xs) * 3;
        }

        for (i = 0; i < height; i++)
        {
          offset = i * b.Stride;

          // Prefetch addresses
          bp = bixb + offset;
          offset = (int)(i * ys) * a.Stride;
          ap = rowBeginByte + offset;
          for (d = 0; d < width - 1; d++)
          {
            *((int*)bp) = *((int*)ap);
            ap += aix[d];
            bp += 3;
          }
          // Last pixel at the edge, we can't move 4 pixels ahead.
          *bp++ = *ap++;
          *bp++ = *ap++;
          *bp++ = *ap++;
        }
      }
    }

    /// <summary>
    /// Copies a bitmap.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    public static unsafe void CopyBitmap(RawBitmap a, RawBitmap b)
    {
      // Exactly a.Stride * a.Height bytes are copied. b must be at least that large and have the
      // same stride for the rows to line up.
      Common.MemCpy.Invoke((void*)b.Scan0, (void*)a.Scan0, a.Stride * a.Height);
    }


    /// <summary>
    /// Copies a bitmap.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    public static unsafe void CopyBitmap(System.Drawing.Bitmap a, RawBitmap b)
    {
      BitmapData d = a.LockBits(new Rectangle(
        0, 0, a.Width, a.Height), ImageLockMode.ReadOnly, a.PixelFormat);
      // The copy uses the source's stride and height, so b needs a matching layout and enough
      // room.
      Common.MemCpy.Invoke((void*)b.Scan0, (void*)d.Scan0, d.Stride*d.Height);
      // b's memory is not locked here. Only the source's lock is released.
      a.UnlockBits(d);
    }

    /// <summary>
    /// Fixes a rectangle if it is larger than the rectangle in b.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    public static void FixRectLimits(ref Rectangle a, Rectangle b)
    {
      // Only the size is clamped; the position of a is kept.
      a.Width = Math.Min(a.Width, b.Width);
      a.Height = Math.Min(a.Height, b.Height);
    }

    /// <summary>
    /// Fixes rectangles with dimensions that exceed the map and adjusts them accordingly.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    public static void FixRectLimits(RawBitmap a, ref Rectangle b)
    {
      // Only the far edges are handled. A negative X or Y is left as it is.
      if (b.X + b.Width > a.Width)
      {
        b.Width = a.Width - b.X;
      }
      if (b.Y + b.Height > a.Height)
      {
        b.Height = a.Height - b.Y;
      }
    }

    /// <summary>
    /// Returns the number of bytes per pixel in the specified
    /// pixel format. 0 for unsupported formats.
    /// </summary>
    /// <param name="a"><see cref="PixelFormat"/> to check</param>
    /// <returns>Bytes per pixel</returns>
    public static int GetBytesPerPixel(PixelFormat a)
    {
      switch (a)
      {
        case PixelFormat.Format24bppRgb:
          return 3;
        case PixelFormat.Format32bppArgb:
          return 4;
        case PixelFormat.Format32bppPArgb:
          return 4;
        case PixelFormat.Format32bppRgb:
          return 4;
        default:
          return 0;
      }
    }

    /// <summary>
    /// Draws a map over another, drawing just a rectangle with possible scaling.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="source"></param>
    /// <param name="b"></param>
    /// <param name="destination"></param>
    public static unsafe RawBitmap DrawBitmap(RawBitmap a, Rectangle source, RawBitmap b, Rectangle destination)
    {
      FixRectLimits(a, ref source);
      FixRectLimits(b, ref destination);
      // The source is clamped to the destination size, so pixels are blended 1:1 with no scaling.
      FixRectLimits(ref source, destination);

      int m, n, o, astride;

      int sourcebpp = GetBytesPerPixel(a.PixelFormat);
      int destbpp = GetBytesPerPixel(b.PixelFormat);

      // Only 32-bit on 32-bit is supported; other pairs throw below.
      if (sourcebpp == 4 && destbpp == 4)
      {
        void* scan0d = b.Scan0.ToPointer();
        void* scan0s = a.Scan0.ToPointer();

        // This is the source's bytes per pixel, which equals the destination's in this branch, so
        // both pointers can use it.
        int bwidth = GetBytesPerPixel(a.PixelFormat);
        byte* baccess = (byte*)scan0d + (destination.Y * b.Stride + destination.X * bwidth);
        byte* caccess = (byte*)scan0s + (source.Y * a.Stride + source.X * bwidth);

        for (n = 0; n < source.Height; n++)
        {
          astride = a.Stride;
          byte* ial = caccess + n * astride;
          byte* ob = baccess + n * b.Stride;

          for (m = 0; m < source.Width; m++)
          {
            // The source alpha weights each colour channel. For alpha 128, the weight is about
            // 0.502 and the result is roughly half source, half destination.
            double alpha = (double)ial[3] / 255;
            // C# evaluates the left-hand side first, so the write goes to the byte read before
            // ob++ advances. The destination's own alpha byte is skipped below and stays
            // unchanged.
            for (o = 0; o < 3; o++)
            {
              *ob = (byte)(*ob++ * (1 - alpha) + *ial++ * alpha);
            }
            ob++; ial++;
          }
        }
      }
      else
      {
        throw new NotSupportedException(
          (String)g.s(849325534));
      }
      return b;
    }

    /// <summary>
    /// Gets size B fitted into A without changing the ratio.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public static System.Drawing.Size GetRefittedSize(Size a, Size b)
    {
      // Equal sizes are returned as they are, with no ratio arithmetic.
      if (a.Equals(b))
        return a;
      
      Size newsize = new Size(0, 0);

      double ratio = (double)a.Width / a.Height;
      double bratio = (double)b.Width / b.Height;

      // If a is wider than b in proportion, height is the limit. For example, a = 1920x1080 (1.78)
      // and b = 800x600 (1.33) give 1440x1080. The smaller side is truncated.
      if (ratio > bratio)
      {
        // Fill height (this won't screw up the ratio)
        newsize.Height = a.Height;
        // Set width to maintain ratio
        newsize.Width = (int)(a.Height * bratio);
      }
      else
      {
        // Fill width
        newsize.Width = a.Width;
        // Here width is the limit, so height follows from the inverse ratio.
        newsize.Height = (int)(a.Width * (1 / bratio));
      }
      return newsize;
    }

    /// <summary>
    /// Sees if the bitmap has changed.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <param name="r">Area in which the changes are checked</param>
    /// <returns></returns>
    public static unsafe bool HasChangedNative(byte* a, byte* b, int stride,
      Size bitmapsize,
      Rectangle r, int bytesperpixel)
    {
      // The area is clamped only on its far edges. Both buffers must share this stride and size.
      if (r.Y + r.Height > bitmapsize.Height)
      {
        r.Height = bitmapsize.Height - r.Y;
      }
      if (r.X + r.Width > bitmapsize.Width)
      {
        r.Width = bitmapsize.Width - r.X;
      }

      int c;
      int wwidth = r.Width * bytesperpixel;
      int height = r.Height;
      int iy = r.Y;
      int ix = r.X * bytesperpixel;

      int lwidth = stride;
      // c is a byte offset of a row start. Rows run from r.Y to r.Y + height - 1.
      int end = lwidth * (height + iy);
      for (c = iy * lwidth; c < end; c += lwidth)
      {
        byte* n = a + c + ix;
        byte* m = b + c + ix;
        // The first differing row ends the scan. The result only says whether something changed,
        // not where.
        if (Common.memcmp(n, m, wwidth) != 0)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Pixels are compared as 32-bit ints, so the buffers must hold 4-byte pixels and a stride
    /// divisible by 4. Offsets below are counted in ints.
    /// </summary>
    public static unsafe bool HasChanged(byte* a, byte* b, int stride,
      Size bitmapsize,
      Rectangle r, int bytesperpixel)
    {
      if (r.Y + r.Height > bitmapsize.Height)
      {
        r.Height = bitmapsize.Height - r.Y;
      }
      if (r.X + r.Width > bitmapsize.Width)
      {
        r.Width = bitmapsize.Width - r.X;
      }
      int i, c;
      int* ic, ia;
      int width = r.Width;
      int height = r.Height;
      int iy = r.Y;
      int ix = r.X;

      int* ja = (int*)a;
      int* jb = (int*)b;
      // The stride is converted from bytes to ints to match the int pointers.
      int lwidth = stride >> 2;
      int end = lwidth * (height + iy);
      for (c = iy * lwidth; c < end; c += lwidth)
      {
        ic = ja + c + ix;
        ia = jb + c + ix;
        for(i = 0; i < width; i++)
        {
          if(*ic++ != *ia++)
            return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Sees if the bitmap has changed.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public static unsafe bool HasChangedSlow(System.Drawing.Bitmap a, System.Drawing.Bitmap b, Rectangle e)
    {
      // Both bitmaps must be the same size, because the same rectangle is locked in each.
      if (a.Size != b.Size)
      {
        throw new InvalidDataException(
          (String)g.s(849325564));
      }

      // The area is clamped to the bitmap before locking, because LockBits needs an area inside
      // the image.
      if (e.Y + e.Height > a.Height)
      {
        e.Height = a.Height - e.Y;
      }
      if (e.X + e.Width > a.Width)
      {
        e.Width = a.Width - e.X;
      }

      int x, y;
      // Only the area is locked, so Scan0 points at its top-left pixel and offsets start at 0.
      BitmapData c = a.LockBits(e, ImageLockMode.ReadOnly, a.PixelFormat);
      BitmapData d = b.LockBits(e, ImageLockMode.ReadOnly, b.PixelFormat);

      // The finally block unlocks both bitmaps even when a difference causes an early return.
      try
      {
        int * areabegin=(int*)c.Scan0.ToPointer();
        int * areabegin2 = (int*)d.Scan0.ToPointer();
        int cs = c.Stride >> 2;
        int ds = d.Stride >> 2;
        // Here x counts rows and y counts columns. Pixels are read as 32-bit ints.
        for (x = 0; x < e.Height; x++)
        {
          int yc = x * cs;
          int xd=x*ds;
          for(y=0;y<e.Width;y++)
          {
            // Let's hope the compiler auto-inlines this
            int* ac = areabegin+yc;
            int* ad= areabegin2 + xd;
            if (*(ac + y) != *(ad + y))
            {
              return true;
            }
          }
        }
      }
      finally 
      {
        a.UnlockBits(c);
        b.UnlockBits(d);
      }
      return false;
    }


    /// <summary>
    /// Shrinks bitmap by 2. Very slow in large conversions - def not to be used
    /// for bitmaps over 16x16.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    public static unsafe void ShrinkBitmapBy2Slow(Bitmap a, Bitmap b)
    {
      // Every second pixel of every second source row is kept. No averaging is done, and pixels
      // are 4 bytes.
      int i, ii;
      // http://www.techrepublic.com/blog/programming-and-development/go-beyond-c-sharp-with-pointers/62

      BitmapData d = a.LockBits(new Rectangle(
        0, 0, a.Width, a.Height), ImageLockMode.ReadOnly, a.PixelFormat);

      BitmapData c = b.LockBits(new Rectangle(
        0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, b.PixelFormat);

      int y;

      int bwidth = b.Width;
      int bheight = b.Height;

      int* ah = (int*)d.Scan0;
      int* ba = (int*)c.Scan0;

      int aidy = d.Stride >> 2;
      y = c.Stride >> 2;

      int ymax = bheight * y;
      // Two source rows are advanced for each destination row, counted in ints.
      int addition = aidy << 1;

      i = 0;
      ii = 0;
      while (i < ymax)
      {
        int x = 0; int jj = 0;
        while (x < bwidth)
        {
          // Source column jj is twice the destination column x.
          ba[i + x] = ah[ii + jj];
          x++; jj += 2;
        }
        i += y; ii += addition;
      }

      // Both locks are released only after the loop has finished.
      b.UnlockBits(c);
      a.UnlockBits(d);
    }

    /// <summary>
    /// Resizes a bitmap to another bitmap using the "nearest neighbor"
    /// algorithm. 
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    public static void ResizeBitmapQuick(Bitmap a, RawBitmap b)
    {
      BitmapData d = a.LockBits(new Rectangle(
        0, 0, a.Width, a.Height),
        ImageLockMode.ReadOnly, a.PixelFormat);

      ResizeBitmapQuick(new RawBitmap(d.Width, d.Height, d.Stride, d.PixelFormat, d.Scan0), b);

      a.UnlockBits(d);
    }

    /// <summary>
    /// Nearest neighbour with 32-bit pixels. Source indices are precomputed once per column and per
    /// row.
    /// </summary>
    public static unsafe void ResizeBitmapQuick(RawBitmap a, RawBitmap b)
    {
      // http://www.codeproject.com/KB/graphics/ResizeBitmap.aspx?display=PrintAll&fid=17736
      int width = b.Width;
      int height = b.Height;

      int i, ii;
      int jj;
      int* baaccess;

      // Lots of work is done by getting access to a
      // single row of inputs (ca2), and then accessing
      // that via baaccess.
      //
      // Focus on the inner loop.

      double rx = (double)a.Width / width;
      double ry = (double)a.Height / height;

      int* caccess = (int*)a.Scan0;
      int* ca2;
      int* ba = (int*)b.Scan0;

      int[] rlistx = new int[width];
      for (i = 0; i < width; i++)
      {
        // For a 1000-wide source into 400, rx is 2.5, and columns 0, 1, 2, 3 read source columns
        // 0, 2, 5, 7.
        rlistx[i] = (int)(i * rx);
      }

      int[] rlisty = new int[height];
      for (jj = 0; jj < height; jj++)
      {
        rlisty[jj] = (int)(jj * ry);
      }
      int aidy = a.Stride >> 2;
      int bidy = b.Stride >> 2;
      int i_bidy_max = bidy * height;
      i = 0;
      ii = 0;
      // i walks destination row starts in ints, and ii is the destination row number used to look
      // up the source row.
      while (i < i_bidy_max)
      {
        baaccess = ba + i;
        ca2 = caccess + rlisty[ii] * aidy;

        for (jj = 0; jj < width; jj++)
        {
          *baaccess++ = ca2[rlistx[jj]];
        }
        i += bidy;
        ii++;
      }
    }

    /// <summary>
    /// Resizes a bitmap to another bitmap using bilinear interpolation. (anti-aliasing) 
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    public static void ResizeBitmapBilinear(Bitmap a, RawBitmap b)
    {
      BitmapData d = a.LockBits(new Rectangle(
        0, 0, a.Width, a.Height),
        ImageLockMode.ReadOnly, a.PixelFormat);

      ResizeBitmapBilinear(new RawBitmap(d.Width, d.Height, d.Stride, d.PixelFormat, d.Scan0), b);

      a.UnlockBits(d);
    }


    /// <summary>
    /// Resizes a bitmap to another bitmap using bilinear interpolation.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    public static unsafe void ResizeBitmapBilinear(RawBitmap a, RawBitmap b)
    {
      // http://www.codeproject.com/KB/graphics/ResizeBitmap.aspx?display=PrintAll&fid=17736
      int width = b.Width;
      int i, jj, j;
      int offset;
      int c;
      int height = b.Height;
      int swidth = a.Width;
      int sheight = a.Height;
      // These are the source pixels per destination pixel in each direction.
      double xd = (double)swidth / width;
      double yd = (double)sheight / height;
      int ystart;
      double e, d, f;
      int cOff2;

      // Lots of work is done by getting access to a
      // single row of inputs (caccess), and then accessing
      // that via iab and iaa.
      //
      // Focus on the inner loop.

      int* caccess = (int*)a.Scan0;
      byte* iab, iaa;
      int[] rlistx = new int[width];
      for (jj = 0; jj < width; jj++)
      {
        rlistx[jj] = (int)(jj * xd);
      }

      int aidy = a.Stride >> 2;
      int bidy = b.Stride >> 2;
      for (i = 0; i < height; i++)
      {
        offset = i * bidy;
        ystart = (int)(i * yd);
        cOff2 = ystart * aidy;

        e = i * yd;

        for (j = 0; j < width; j++)
        {
          d = j * xd;
          // f weights the upper source row and 1 - f the row below. The weights come from the
          // fractional part of the exact position. For example, e = 2.5 gives 0.5 each.
          f = 1 - (e - Math.Floor(e));
          double f2 = 1 - (d - Math.Floor(d));

          int bb1 = 0;

          int xRA = rlistx[j];

          // The blend reads the pixel at xRA and its right neighbour.
          iab = (byte*)(caccess + cOff2 + xRA);
          iaa = (byte*)(caccess + cOff2 + xRA + 1);
          // The last source row has no row below, so only horizontal blending is done there.
          if (ystart < (sheight - 1))
          {
            byte* ia;
            byte* ia2;
            ia = (byte*)(caccess + cOff2 + aidy + xRA);
            ia2 = (byte*)(caccess + cOff2 + aidy + xRA + 1);
            // The four bytes of a 32-bit pixel, alpha included, are blended separately and packed
            // into bb1.
            for (c = 0; c < 4; c++)
            {
              byte z = (byte)(((iab[c] * f2) + (iaa[c] * (1 - f2))) * f + ((ia[c] * f2) + (ia2[c] * (1 - f2))) * (1 - f));
              *(((byte*)&bb1) + c) = z;
            }
          }
          else
          {
            for (c = 0; c < 4; ++c)
            {
              *(((byte*)&bb1) + c) = (byte)(iab[c] * f2 + iaa[c] * (1 - f2));
            }
          }
          *(((int*)b.Scan0) + offset + j) = bb1;
        }
      }
    }

    /// <summary>
    /// Shrinks a bitmap by 2 using bilinear interpolation.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    public static unsafe void ShrinkBitmapBy2Smooth(void* a, int astride, Size asize, 
      void* b, int bstride, Size bsize, System.Drawing.Imaging.PixelFormat format)
    {
      // http://www.codeproject.com/KB/graphics/ResizeBitmap.aspx?display=PrintAll&fid=17736
      int width = bsize.Width;
      int height = bsize.Height;

      byte* ca;

      int i, jj, step, t;
      byte* cA, cB, caccess, baccess, caccess2;

      ca = (byte*)a;
      byte* ba = (byte*)b;

      // i and t are byte offsets of row starts. The source moves two rows for each destination
      // row.
      int maxheight = height * bstride;
      int caxstep = astride << 1;

      i = 0;
      t = 0;
      while (i < maxheight)
      {
        cA = ca + t;
        baccess = ba + i;

        // cA and cB are the top pair of a 2x2 block, and caccess and caccess2 are the pair below.
        cB = cA + 4;
        caccess = ca + t + astride;
        caccess2 = caccess + 4;

        for (jj = 0; jj < width; jj++)
        {
          for (step = 0; step < 4; step++)
          {
            *(baccess)++ =
                (byte)((*(cA)++ >> 2) +
                       (*(cB)++ >> 2) +
                       (*(caccess)++ >> 2) +
                       (*(caccess2)++ >> 2));
          }
          // The channel loop has already moved each pointer 4 bytes, so this skips the second
          // pixel of the pair.
          cA += 4; cB += 4; caccess += 4; caccess2 += 4;
        }
        i += bstride;
        t += caxstep;
      }
    }

    /// <summary>
    /// Quickly half the bitmap size with no care for interpolation.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="astride"></param>
    /// <param name="asize"></param>
    /// <param name="b"></param>
    /// <param name="bstride"></param>
    /// <param name="bsize"></param>
    /// <param name="format"></param>
    public static unsafe void ShrinkBitmapBy2Quick(void* a, int astride, Size asize,
      void* b, int bstride, Size bsize, System.Drawing.Imaging.PixelFormat format)
    {
      int* xa;
      int i;
      int ii;
      int iii;
      int* baccess;
      int width = bsize.Width;
      int height = bsize.Height;

      byte* ca = (byte*)a;
      byte* ba = (byte*)b;

      int ydim = height * bstride;
      // Two source rows are skipped for each destination row, and pixels are 4 bytes.
      int caxstep = astride << 1;

      i = 0;
      ii = 0;
      while (i < ydim)
      {
        xa = (int*)(ca + ii);
        baccess = (int*)(ba + i);
        for (iii = 0; iii < width; iii++)
        {
          *baccess++ = *xa++; ++xa;
        }
        i += bstride;
        ii += caxstep;
      }
    }

    /// <summary>
    /// Quickly quarter the bitmap size with no care for interpolation.
    /// </summary>
    /// <param name="a"></param>
    /// <param name="astride"></param>
    /// <param name="asize"></param>
    /// <param name="b"></param>
    /// <param name="bstride"></param>
    /// <param name="bsize"></param>
    /// <param name="format"></param>
    public static unsafe void ShrinkBitmapBy4Quick(void* a, int astride, Size asize,
      void* b, int bstride, Size bsize, System.Drawing.Imaging.PixelFormat format)
    {
      int* xa;
      int i;
      int ii;
      int iii;
      int* baccess;
      int width = bsize.Width;
      int height = bsize.Height;

      byte* ca = (byte*)a;
      byte* ba = (byte*)b;

      int ydim = height * bstride;
      // Four source rows are skipped for each destination row.
      int caxstep = astride << 2;

      i = 0;
      ii = 0;
      while (i < ydim)
      {
        xa = (int*)(ca + ii);
        baccess = (int*)(ba + i);

        for (iii = 0; iii < width; iii++)
        {
          *baccess++ = *xa++; xa += 3;
        }
        i += bstride;
        ii += caxstep;
      }
    }
  }
}
