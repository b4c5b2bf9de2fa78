/*
 * Declares the user32 and GDI32 functions and structures for screen capture and cursor queries,
 * plus a small helper that reads the cursor position. The GDI handles and device contexts are
 * passed as int here.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ScreenTransfer
{
    class GDINative
    {
        /// <summary>
        /// unsafe looking, but secure libraray that copies, and maybe transforms Image
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr CopyImage(IntPtr handle, int type, int w, int h, int flags);

        /// <summary>
        /// Laid out as two 32-bit ints, in the same order as the native point the cursor call
        /// fills.
        /// </summary>
        public struct POINT
        {
            public Int32 x;
            public Int32 y;
        }

        public struct CURSORINFO
        {
            /// <summary>
            /// cbSize must hold the structure's byte size before GetCursorInfo is called;
            /// CaptureCursor sets it with Marshal.SizeOf.
            /// </summary>
            public Int32 cbSize;
            public Int32 flags;
            public IntPtr hCursor;
            /// <summary>
            /// Position in screen coordinates, which CaptureCursor copies out.
            /// </summary>
            public POINT ptScreenPos;
        }

        [DllImport("user32.dll")]
        public static extern bool GetCursorInfo(out CURSORINFO result);

        [DllImport("user32.dll")]
        public static extern IntPtr CopyIcon(IntPtr ic);

        public struct ICONINFO
        {
            /// <summary>
            /// hbmMask and hbmColor are bitmap handles that GetIconInfo fills with new bitmaps.
            /// </summary>
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [DllImport("user32.dll")]
        public static extern bool GetIconInfo(IntPtr ic, out ICONINFO result);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        public static extern int GetDesktopWindow();

        /// <summary>
        /// Raster operation codes passed as BitBlt's dwRop; CAPTUREBLT uses its own high bit, so it
        /// can be combined with another code by bitwise OR.
        /// </summary>
        public enum TernaryRasterOperations
        {
            SRCCOPY = 0x00CC0020,
            SRCPAINT = 0x00EE0086,
            SRCAND = 0x008800C6,
            SRCINVERT = 0x00660046,
            SRCERASE = 0x00440328,
            NOTSRCCOPY = 0x00330008,
            NOTSRCERASE = 0x001100A6,
            MERGECOPY = 0x00C000CA,
            MERGEPAINT = 0x00BB0226,
            PATCOPY = 0x00F00021,
            PATPAINT = 0x00FB0A09,
            PATINVERT = 0x005A0049,
            DSTINVERT = 0x00550009,
            BLACKNESS = 0x00000042,
            WHITENESS = 0x00FF0062,
            CAPTUREBLT = 0x40000000,
        }

        /// <summary>
        /// Copies a rectangle of pixels between device contexts; the return value reports success.
        /// </summary>
        [DllImport("GDI32.dll")]
        public static extern bool BitBlt(int hdcDest, int nXDest, int nYDest, int nWidth, int nHeight,
        int hdcSrc, int nXSrc, int nYSrc, int dwRop);

        /// <summary>
        /// The new bitmap matches the format of the given device context and is typically selected
        /// into a context from CreateCompatibleDC before BitBlt.
        /// </summary>
        [DllImport("GDI32.dll")]
        public static extern int CreateCompatibleBitmap(int hdc, int nWidth,
        int nHeight);

        [DllImport("GDI32.dll")]
        public static extern int CreateCompatibleDC(int hdc);

        [DllImport("GDI32.dll")]
        public static extern bool DeleteDC(int hdc);

        [DllImport("GDI32.dll")]
        public static extern bool DeleteObject(int hObject);

        [DllImport("GDI32.dll")]
        public static extern int GetDeviceCaps(int hdc, int nIndex);

        /// <summary>
        /// Returns the object previously selected in the context, which can be selected back before
        /// the context is deleted.
        /// </summary>
        [DllImport("GDI32.dll")]
        public static extern int SelectObject(int hdc, int hgdiobj);


        public class Capture
        {
            /// <summary>
            /// On success x and y receive the cursor's screen position; if GetCursorInfo fails they
            /// keep the caller's values.
            /// </summary>
            public static Bitmap CaptureCursor(ref int x, ref int y)
            {
                CURSORINFO ci = new CURSORINFO();
                ci.cbSize = Marshal.SizeOf(ci);
                if (GetCursorInfo(out ci) == false)
                {
                    return null;
                }

                x = ci.ptScreenPos.x;
                y = ci.ptScreenPos.y;

                return null;
            }
        }
    }
}
