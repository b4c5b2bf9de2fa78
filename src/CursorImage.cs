/*
 * Pairs a cursor bitmap with its rectangle, an update flag and a rectangle covering the whole
 * bitmap.
 */
using System.Drawing;

namespace ScreenTransfer
{
    class CursorImage
    {
        public RawBitmap Image;
        public Rectangle Rect;
        public bool Updated;

        private Rectangle _ImageRect;
        private bool _RectSet;
        
        public CursorImage(RawBitmap image, Rectangle cursorRect)
        {
            Image = image;
            Rect = cursorRect;
            _RectSet = false;
            Updated = false;
        }

        public Rectangle ImageRect
        {
            get
            {
                // Built from Image's size on first access and cached, so replacing Image
                // afterwards does not change the returned rectangle.
                if (!_RectSet)
                    _ImageRect = new Rectangle(0, 0, Image.Width, Image.Height);
                _RectSet = true;
                return _ImageRect;
            }
        }
    }
}
