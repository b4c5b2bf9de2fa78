/*
 * Holds one compressed frame: low- and high-quality byte buffers sized from
 * Common.MemoryForCompressedImageSet, the lengths actually used in each, plus screen bounds,
 * cursor position, full-update flag and frame time.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace ScreenTransfer
{
    class CompressedUpdateSet
    {
        public Rectangle ScreenBounds;
        public Point CursorLocation;
        public bool FullUpdate;
        public byte[] lowQImage;
        public byte[] highQImage;
        public int lowQLen;
        public int highQLen;
        public long FrameTime;
        /// <summary>
        /// 지역 변수의 생성을 최대한 피해보자.
        /// </summary>
        public CompressedUpdateSet()
        {
            lowQImage = new byte[Common.MemoryForCompressedImageSet];
            highQImage = new byte[Common.MemoryForCompressedImageSet];
            // Lengths start at 0; only the first lowQLen/highQLen bytes of each buffer hold data.
            lowQLen = 0;
            highQLen = 0;
            FullUpdate = false;
            FrameTime = 0;
        }
    }
}
