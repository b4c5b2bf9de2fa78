/*
 * Holds one decoded frame: low- and high-quality bitmaps with their compressed and drawing block
 * sizes, per-quality change lists, screen bounds, resize ratio, optional cursor position and frame
 * time.
 */
using System;
using System.Drawing;

namespace ScreenTransfer
{
    class DecompressedUpdateSet : IDisposable
    {
        public int Id;
        public Rectangle ScreenBounds;
        public double ResizeRatio;
        public Point CursorLocation;
        /// <summary>
        /// Set apart from CursorLocation so a Point of (0,0) can be told apart from no position
        /// being given.
        /// </summary>
        public bool CursorLocationSet;
        public RawBitmap lowQImage;
        public RawBitmap highQImage;
        public int lowQCompressedBlockSize;
        public int highQCompressedBlockSize;
        public int lowQDrawBlockSize;
        public int highQDrawBlockSize;
        public int[] lowQChanges;
        public int[] highQChanges;
        public int frameTime;

        public DecompressedUpdateSet(int id)
        {
            this.Id = id;
            ScreenBounds = new Rectangle(0, 0, 0, 0);
            CursorLocationSet = false;
            ResizeRatio = 1.0;
            frameTime = 0;
            lowQImage = null;
            highQImage = null;
            lowQChanges = null;
            highQChanges = null;
        }

        public void Dispose()
        {
            // Disposes and clears both bitmaps; since they are nulled, a second Dispose does
            // nothing. The change arrays are left as they are.
            if (lowQImage != null) lowQImage.Dispose();
            lowQImage = null;
            if (highQImage != null) highQImage.Dispose();
            highQImage = null;
        }
    }
}
