// Stand-in for Managed DirectX's Direct3D, a renderer that no registry serves and that cannot run
// here. It declares only what ScreenView uses and does the work plainly with System.Drawing:
// surfaces are 32-bit bitmaps, and Present paints the back buffer onto the device window.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    public enum DeviceType { Hardware = 1, Reference = 2, Software = 3 }

    [Flags]
    public enum CreateFlags
    {
        MultiThreaded = 0x4,
        PureDevice = 0x10,
        SoftwareVertexProcessing = 0x20,
        HardwareVertexProcessing = 0x40,
        DisableDriverManagement = 0x100
    }

    public enum Format { X8R8G8B8 = 22 }
    public enum SwapEffect { Flip = 2 }
    public enum PresentInterval { One = 1 }
    public enum PresentFlag { Video = 0x10 }
    public enum Pool { Default = 0 }
    public enum LockFlags { Discard = 0x2000 }
    public enum ClearFlags { Target = 1 }
    public enum BackBufferType { Mono = 0 }
    public enum TextureFilter { Linear = 2 }

    public class DeviceLostException : Exception { }
    public class DeviceNotResetException : Exception { }

    public class PresentParameters
    {
        public Format BackBufferFormat;
        public bool Windowed;
        public Control DeviceWindow;
        public SwapEffect SwapEffect;
        public int BackBufferWidth;
        public int BackBufferHeight;
        public PresentInterval PresentationInterval;
        public PresentFlag PresentFlag;
    }

    public class GraphicsStream
    {
        public GraphicsStream(IntPtr data)
        {
            InternalData = data;
        }

        public IntPtr InternalData { get; private set; }
    }

    public struct SurfaceDescription
    {
        public int Width;
        public int Height;
    }

    public class Surface : IDisposable
    {
        internal Bitmap Bitmap;
        private bool owned;
        private BitmapData locked;

        internal Surface(Bitmap bitmap, bool owned)
        {
            Bitmap = bitmap;
            this.owned = owned;
        }

        public SurfaceDescription Description
        {
            get { return new SurfaceDescription { Width = Bitmap.Width, Height = Bitmap.Height }; }
        }

        public GraphicsStream LockRectangle(LockFlags flags, out int pitch)
        {
            locked = Bitmap.LockBits(new Rectangle(Point.Empty, Bitmap.Size), ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
            pitch = locked.Stride;
            return new GraphicsStream(locked.Scan0);
        }

        public void UnlockRectangle()
        {
            Bitmap.UnlockBits(locked);
            locked = null;
        }

        /// <summary>
        /// The surface handed out by GetBackBuffer is only a view: disposing it leaves the
        /// device's back buffer alone.
        /// </summary>
        public void Dispose()
        {
            if (owned && Bitmap != null) Bitmap.Dispose();
            Bitmap = null;
        }
    }

    public class Device : IDisposable
    {
        private Control window;
        private Bitmap backBuffer;

        public event EventHandler DeviceLost;
        public event CancelEventHandler DeviceResizing;

        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags,
            params PresentParameters[] presentationParameters)
        {
            window = renderWindow;
            CreateBackBuffer(presentationParameters[0]);
            window.Resize += new EventHandler(window_Resize);
        }

        private void CreateBackBuffer(PresentParameters pp)
        {
            backBuffer = new Bitmap(Math.Max(pp.BackBufferWidth, 1), Math.Max(pp.BackBufferHeight, 1), PixelFormat.Format32bppRgb);
        }

        /// <summary>
        /// A resize of the device window asks the handlers first; the device resets itself to the
        /// new client size only if none of them cancelled.
        /// </summary>
        private void window_Resize(object sender, EventArgs e)
        {
            CancelEventArgs args = new CancelEventArgs();
            if (DeviceResizing != null) DeviceResizing(this, args);
            if (!args.Cancel)
            {
                Reset(new PresentParameters { BackBufferWidth = window.ClientSize.Width, BackBufferHeight = window.ClientSize.Height });
            }
        }

        public Surface CreateOffscreenPlainSurface(int width, int height, Format format, Pool pool)
        {
            return new Surface(new Bitmap(width, height, PixelFormat.Format32bppRgb), true);
        }

        public void Reset(params PresentParameters[] presentationParameters)
        {
            if (DeviceLost != null) DeviceLost(this, EventArgs.Empty);
            backBuffer.Dispose();
            CreateBackBuffer(presentationParameters[0]);
        }

        public bool CheckCooperativeLevel(out int result)
        {
            result = 0;
            return true;
        }

        public void BeginScene()
        {
        }

        public void EndScene()
        {
        }

        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil)
        {
            using (Graphics g = Graphics.FromImage(backBuffer))
            {
                g.Clear(color);
            }
        }

        public Surface GetBackBuffer(int swapChain, int backBuffer, BackBufferType type)
        {
            return new Surface(this.backBuffer, false);
        }

        public void StretchRectangle(Surface sourceSurface, Rectangle sourceRectangle, Surface destSurface,
            Rectangle destRectangle, TextureFilter filter)
        {
            using (Graphics g = Graphics.FromImage(destSurface.Bitmap))
            {
                g.DrawImage(sourceSurface.Bitmap, destRectangle, sourceRectangle, GraphicsUnit.Pixel);
            }
        }

        public void Present()
        {
            using (Graphics g = window.CreateGraphics())
            {
                g.DrawImage(backBuffer, window.ClientRectangle);
            }
        }

        public void Dispose()
        {
            window.Resize -= new EventHandler(window_Resize);
            backBuffer.Dispose();
        }
    }
}
