/*
 * Shows frames of a remote screen in a WinForms panel and turns local mouse and keyboard events
 * into a queue of INPUT records that GetInputs hands out. Frames arrive through Render, which
 * copies each RawBitmap into an offscreen Direct3D surface and stretches it into the back buffer
 * with its aspect ratio kept. When no device can be created, frames go to a PictureBox instead, at
 * most one per second. Two lock objects guard the drawing: oRenderLock is always taken before
 * oDevice. A lost or resized device is flagged and reset on the next render. Input handlers
 * convert panel coordinates to fractions of the remote image and append entries to alInputsQueue.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using ScreenTransfer;
using static ScreenTransfer.Input;
using static ScreenTransfer.Common;
using Microsoft.DirectX.Direct3D;
using PresentParameters = Microsoft.DirectX.Direct3D.PresentParameters;
using Device = Microsoft.DirectX.Direct3D.Device;
using Surface = Microsoft.DirectX.Direct3D.Surface ;
using Font = System.Drawing.Font;

#endregion

namespace ScreenTransfer
{
    /// <summary>
    /// ScreenView
    /// </summary>
    public class ScreenView : Panel
    {
        /// <summary>
        /// Signature used by DoResetDevice to marshal itself onto the UI thread through
        /// Control.Invoke.
        /// </summary>
        delegate void AssignmentControlInvoker();

        #region Variables

        /// <summary>
        /// Signature of OnScreenViewDisposing, raised by GetOut with no arguments.
        /// </summary>
        public delegate void delegateScreenViewDisposing();

        /// <summary>
        /// Signature of KeyPressed, raised from ScreenView_KeyDown after the key has been queued.
        /// </summary>
        public delegate void delegateKeyPressed(KeyEventArgs e);

        // Indicates whether Invoke can be called
        private bool fInvoke = true;

        // Indicates whether mouse inputs can be captured
        // Used to control the screen with the mouse
        private bool fCaptureInputs = false;

        // Buffer where inputs are added
        private List<INPUT> alInputsQueue = new List<INPUT>();


        // Variables to control mouse movements on the client
        private Point pointPrevMove = new Point();
        /// <summary>
        /// Time of the last queued mouse move. ScreenView_MouseMove compares against it to drop
        /// moves that come closer than 50 ms apart.
        /// </summary>
        private DateTime BeginMouseMove = DateTime.Now;

        // Image list of mouse pointers
        private ImageList imageCursors;

        // Designer
        private IContainer components;

        // Indicates whether debug traces are enabled
        private bool fDebugTrace = false;

        // Flag: the device could not be created (picture box display)
        private bool fDeviceCreationFailed = false;

        // Render locking object
        private object oRenderLock; 

        // Flag: Is the device recovering?
        private bool bDeviceRecovering = false;


        // DirectX device
        Device dev = null;

        // Texture of the resized screen
        Surface texResized = null;

        // Presentation parameters of the device
        PresentParameters pp = null;

        // Object to lock for device access
        private object oDevice;

        // Dimension utilisé par le thread DirectX
        private Size szControl = new Size(0, 0);
        /// <summary>
        /// Size of the remote image as set through ImageSize. It sizes texResized and drives the
        /// mapping from panel to server coordinates; a surface is created only when both dimensions
        /// are non-zero.
        /// </summary>
        private Size szImageRd = new Size(0, 0);
        /// <summary>
        /// Cache key for GetResizeRect: the first argument of its last computed call.
        /// </summary>
        private Size szImage = new Size();
        /// <summary>
        /// Destination rectangle from GetResizeRect's last computation, returned again unchanged
        /// while both cache keys still match.
        /// </summary>
        private Rectangle rectImage = new Rectangle(0, 0, 0, 0);
        /// <summary>
        /// Created only when device creation failed. It then shows frames in place of Direct3D, and
        /// DrawToPictureBox returns early while it is null.
        /// </summary>
        private PictureBox pbFullscreenWarning = null;

        /// <summary>
        /// Created hidden in fallback mode; only its Font is used, by pbFullscreenWarning_Paint.
        /// </summary>
        private Label lbFullscreenWarning = null;

        /// <summary>
        /// Time of the last fallback frame, used to limit DrawToPictureBox to one frame per second.
        /// </summary>
        private DateTime dateLastDrawing = DateTime.Now;

        /// <summary>
        /// Private copy of the last rendered frame so OnPaint can redraw it. It is cleared on a
        /// null frame and whenever ImageSize changes.
        /// </summary>
        private RawBitmap imgLastBmpSent = null;
        /// <summary>
        /// True while the control's Size is empty; Render and RenderSurface return at once while it
        /// is set.
        /// </summary>
        private bool bZeroSize = true;

        /// <summary>
        /// First image of imageCursors converted to a RawBitmap, created at the end of the
        /// constructor and disposed in Dispose.
        /// </summary>
        public RawBitmap CursorBitmap;

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// classe constructor
        /// </summary>
        public ScreenView()
        {
            Logging.LogInformation(Logging.cs_uScreenTransfer, "Debut de ScreenView::ScreenView()");

            // A running screen saver is stopped as the view is built; RenderSurface repeats the
            // same check for every presented frame.
            if(ScreenSaver.IsScreenSaverActive()) ScreenSaver.KillScreenSaver();
            // the control is to be resized by the parent
            ResizeRedraw = true;

            // The screen dimension is zero at start
            bZeroSize = true;

            fInvoke = true;

            alInputsQueue = new List<INPUT>();

            Logging.LogInformation(Logging.cs_uScreenTransfer, "Acquisition de la vraie résolution du display");

            // Input handlers are wired here and removed again in Dispose. SizeChanged is wired in
            // InitializeComponent instead.
            LostFocus += new EventHandler(ScreenView_LostFocus);

            KeyDown += new KeyEventHandler(ScreenView_KeyDown);
            KeyUp += new KeyEventHandler(ScreenView_KeyUp);

            MouseMove += new MouseEventHandler(ScreenView_MouseMove);
            MouseUp += new MouseEventHandler(ScreenView_MouseUp);
            MouseDown += new MouseEventHandler(ScreenView_MouseDown);
            MouseWheel += new MouseEventHandler(ScreenView_VMouseWheel);
            MouseClick += new MouseEventHandler(ScreenView_MouseClick);

            // Configuration of the DirectX device
            oDevice = new object();

            // Creation of an empty managed Surface dim(0,0)
            szImage = new Size(0, 0);
            szControl = new Size(0, 0);
            rectImage = new Rectangle(0, 0, 0, 0);

            // oRenderLock is the outer lock and oDevice the inner one; Render and the ImageSize
            // setter both take them in that order.
            oRenderLock = new object();
            imgLastBmpSent = null;

            fDebugTrace = false;

            fCaptureInputs = false;

            BeginMouseMove = DateTime.Now;
            pointPrevMove = new Point(0, 0);

            // Background color
            this.BackColor = Color.Black;

            // Create the device
            Logging.LogInformation(Logging.cs_uScreenTransfer, "Initialisation du device");
            // Must run before the last line of the constructor, because it creates imageCursors,
            // which CursorBitmap is built from.
            InitializeComponent();

            texResized = null;

            fDeviceCreationFailed = false;
            dev = null;
            // Tries to create the Direct3D device. If every attempt fails, fDeviceCreationFailed
            // stays true and the fallback PictureBox is added as a child.
            InitializeCaps();
            Logging.LogInformation(Logging.cs_uScreenTransfer, "Fin de ScreenView::ScreenView()");
            // Depends on imageCursors from InitializeComponent, so this line has to stay after
            // that call.
            this.CursorBitmap = new RawBitmap(new Bitmap(imageCursors.Images[0]));
        }

        /// <summary>
        /// Device capacity initialization
        /// </summary>
        private void InitializeCaps()
        {
            Logging.LogInformation(Logging.cs_uScreenTransfer, "Debut de InitializeCaps");

            // Device
            texResized = null;
            pbFullscreenWarning = null;
            lbFullscreenWarning = null;

            // The back buffer is sized to the primary display, not the control, so a full-screen
            // frame can be stretched into it. dev_DeviceResizing later switches it to the control
            // size.
            System.Drawing.Rectangle rectPrimaryDisplay = User32.GetPrimaryDisplayRect();

            // Presentation parameters
            pp = new PresentParameters();
            pp.BackBufferFormat = Format.X8R8G8B8;
            pp.Windowed = true;
            pp.DeviceWindow = this;
            pp.SwapEffect = SwapEffect.Flip;

            pp.BackBufferWidth = rectPrimaryDisplay.Width;
            pp.BackBufferHeight = rectPrimaryDisplay.Height;
            // Together with the Flip swap effect, PresentInterval.One makes Present wait for the
            // vertical retrace, which paces rendering to the monitor refresh rate.
            pp.PresentationInterval = PresentInterval.One;
            pp.PresentFlag = PresentFlag.Video;

            // Cleared so the first render does not trigger a reset of a freshly created device.
            bDeviceRecovering = false;

            // Default caps
            CreateFlags[] flags =
            {
                CreateFlags.HardwareVertexProcessing | CreateFlags.PureDevice | CreateFlags.MultiThreaded,
                CreateFlags.HardwareVertexProcessing | CreateFlags.MultiThreaded,
                CreateFlags.HardwareVertexProcessing,
                CreateFlags.SoftwareVertexProcessing | CreateFlags.MultiThreaded,
                CreateFlags.SoftwareVertexProcessing,
                CreateFlags.SoftwareVertexProcessing | CreateFlags.MultiThreaded,
                CreateFlags.SoftwareVertexProcessing,
                CreateFlags.SoftwareVertexProcessing | CreateFlags.MultiThreaded,
                CreateFlags.SoftwareVertexProcessing,
                CreateFlags.DisableDriverManagement | CreateFlags.MultiThreaded,
                CreateFlags.DisableDriverManagement
            };

            // Paired by index with flags: attempt i uses deviceTypes[i] with flags[i], going from
            // hardware with a pure device down to the reference rasterizer. Both arrays must
            // therefore have the same length.
            DeviceType[] deviceTypes =
            {
                DeviceType.Hardware, DeviceType.Hardware, DeviceType.Hardware, DeviceType.Hardware,
                DeviceType.Hardware, DeviceType.Software, DeviceType.Software, DeviceType.Reference,
                DeviceType.Reference, DeviceType.Reference, DeviceType.Reference
            };
            // Retries the whole list until a device is created or the 3000 ms budget runs out.
            // Each failed attempt costs 200 ms.
            InitializeDevice(flags, deviceTypes, 3000);

            // Warning indicator
            if(fDeviceCreationFailed)
            {
                Logging.LogInformation(Logging.cs_uScreenTransfer, "echec creation device - mode pictureBox visu");
                // MinValue lets the first fallback frame pass the one-second limit in
                // DrawToPictureBox right away.
                dateLastDrawing = DateTime.MinValue;

                // Anchored on all sides and given the panel's size so it follows resizing. Zoom
                // keeps the frame's aspect ratio inside it.
                pbFullscreenWarning = new PictureBox()
                                          {
                                              Anchor =
                                                  AnchorStyles.Top |
                                                  AnchorStyles.Bottom |
                                                  AnchorStyles.Left |
                                                  AnchorStyles.Right,
                                              BackColor = Color.Black,
                                              Location = new Point(0, 0),
                                              Name = "pbFullscreenWarning",
                                              Size = Size,
                                              SizeMode = PictureBoxSizeMode.Zoom
                                          };
                // The warning text is painted over the image by this handler; the label itself
                // stays hidden.
                pbFullscreenWarning.Paint += new PaintEventHandler(pbFullscreenWarning_Paint);

                lbFullscreenWarning = new Label()
                                          {
                                              BackColor = Color.Black,
                                              ForeColor = Color.Red,
                                              Location = new Point(10, 10),
                                              AutoSize = true,
                                              Anchor =
                                                  AnchorStyles.Top |
                                                  AnchorStyles.Left,
                                              Font =
                                                  new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold),
                                              Text = "Performance increased possible in full screen mode",
                                              Visible = false
                                          };
                Controls.Add(pbFullscreenWarning);
                Controls.Add(lbFullscreenWarning);
                lbFullscreenWarning.BringToFront();
            }
            else
            {
                Logging.LogInformation(Logging.cs_uScreenTransfer, "réussite creation device");
                // Device events are subscribed only when a device exists, and they are
                // unsubscribed again in Dispose.
                dev.DeviceLost += new EventHandler(DeviceLost);
                dev.DeviceResizing += new CancelEventHandler(dev_DeviceResizing);
            }
        }

        /// <summary>
        /// Tries each pair of create flags and device type in turn and keeps the first device that
        /// constructs. The timeout is checked only between full passes, so a pass runs to its end
        /// or to its first success. With 11 pairs each failing at 200 ms, a 3000 ms budget drops to
        /// 800 after the first pass; a second pass still runs, and the loop stops at -1400.
        /// </summary>
        private void InitializeDevice(CreateFlags[] arrayCreateFlags, DeviceType[] arrayDeviceType, int iTimeOut)
        {
            // On exit, fDeviceCreationFailed still true means no device could be created, and the
            // rest of the class then runs in picture box mode.
            fDeviceCreationFailed = true;
            while(fDeviceCreationFailed && iTimeOut > 0)
            {
                // try to create the device with several caps
                for(int iIndexDevice = 0; iIndexDevice < arrayCreateFlags.Length; iIndexDevice++)
                {
                    try
                    {
                        // Uses adapter 0, with this panel as the focus window and the shared pp.
                        // The constructor throws on an unsupported combination, which moves on to
                        // the next pair.
                        dev = new Device(0,
                                         arrayDeviceType[iIndexDevice],
                                         this,
                                         arrayCreateFlags[iIndexDevice],
                                         pp);
                        fDeviceCreationFailed = false;
                        // Leaves the for loop; the cleared flag then ends the while loop as well.
                        break;
                    }
                    catch(Exception)
                    {
                        // A short pause before the next combination; the time spent is charged to
                        // the budget.
                        iTimeOut -= 200;
                        Thread.Sleep(200);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the text twice: first in black one pixel down and to the right as a shadow, then
        /// in the given color at the position, so it stays readable over both light and dark
        /// images.
        /// </summary>
        private void DrawOutlinedText(Graphics gr, string strText, Font font, Color color, Point position)
        {
            gr.DrawString(strText, font, Brushes.Black, position.X + 1, position.Y + 1);
            // The colored brush is created for each call and disposed; the black one is the shared
            // system brush.
            using(SolidBrush brush = new SolidBrush(color))
                gr.DrawString(strText, font, brush, position.X, position.Y);
        }

        private void pbFullscreenWarning_Paint(object sender, PaintEventArgs e)
        {
            // The Paint event runs after the PictureBox has drawn its image, so the text lands on
            // top of the current frame.
            DrawOutlinedText(e.Graphics, "Performance increased possible in full screen mode", lbFullscreenWarning.Font, System.Drawing.Color.Red, new Point(10, 10));
        }

        /// <summary>
        /// this method is called before any reinitialization of the device
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dev_DeviceResizing(object sender, CancelEventArgs e)
        {
            // Cancelling stops the library from resetting the device on its own. The back buffer
            // parameters are set to the control size, and the reset is left to CheckDevice through
            // bDeviceRecovering.
            e.Cancel = true;
            pp.BackBufferWidth = Size.Width;
            pp.BackBufferHeight = Size.Height;
            bDeviceRecovering = true;
        }

        #endregion

        #region DirectX Rendering

        /// <summary>
        /// Méthode appelée lorsque le device est perdu.
        /// ==> Release le texResized
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeviceLost(object sender, EventArgs e)
        {
            // texResized lives in the default pool, so it has to be released before the device can
            // be reset. GetSurface recreates it on demand afterwards.
            DisposeSurface();
        }

        /// <summary>
        /// Dispose the texResized device
        /// </summary>
        private void DisposeSurface()
        {
            // Taken under oDevice so no render uses the surface while it is released. Monitor
            // locks are reentrant, so callers that already hold oDevice, such as InitTextures, can
            // call this.
            lock(oDevice)
            {
                if(texResized != null)
                {
                    try
                    {
                        texResized.Dispose();
                    }
                    catch(Exception)
                    {
                    }
                }
                // Set to null even when Dispose throws, so the next GetSurface creates a fresh
                // surface.
                texResized = null;
            }
        }

        /// <summary>
        /// Creates the surface "texResized" which is the source image received on the client
        /// </summary>
        private void InitTextures()
        {
            // Any previous surface is released first. A new one of szImageRd size is then created
            // in the default pool; creation can throw, and GetSurface catches that.
            lock(oDevice)
            {
                Logging.LogInformation(Logging.cs_uScreenTransfer, "Debut de InitTextures");
                DisposeSurface();
                // port in RGBA format for performance issues,
                // CPU-GPU data transfers are aligned on 64 bits
                texResized = dev.CreateOffscreenPlainSurface(szImageRd.Width, szImageRd.Height, Format.X8R8G8B8,
                                                             Microsoft.DirectX.Direct3D.Pool.Default);
            }
        }

        /// <summary>
        /// Setting a new remote image size drops the cached frame and the surface under both locks.
        /// The next Render then recreates the surface at the new size and copies into a fresh frame
        /// buffer.
        /// </summary>
        public Size ImageSize
        {
            get
            {
                return szImageRd;
            }
            set
            {
                // Same order as Render, oRenderLock and then oDevice, so the two paths never wait
                // on each other in reverse.
                lock(oRenderLock)
                {
                    lock(oDevice)
                    {
                        szImageRd = value;
                        imgLastBmpSent = null;
                        DisposeSurface();
                    }
                }
            }
        }

        /// <summary>
        /// Calculates the resize rectangle
        /// </summary>
        /// <param name="szOriginal"></param>
        /// <param name="szToResize"></param>
        /// <returns></returns>
        Rectangle GetResizeRect(Size szOriginal, Size szToResize)
        {
            // Use buffer
            // if source dimension is the same then returns already buffered destination rectangle
            if(szOriginal == szImage && szToResize == szControl) return rectImage;

            // Fits a centred rectangle with szToResize's aspect ratio inside szOriginal.
            // RenderSurface passes the back buffer as szOriginal and the source surface as
            // szToResize. Example: a 1920x1080 back buffer (1.78) and a 1024x768 source (1.33)
            // take the first branch: height 1080, width 1080*1.333=1440, X=960-720=240. That gives
            // (240,0,1440,1080), with bars left and right.
            double dblResizeSrc = ((double)szOriginal.Width / szOriginal.Height);
            double dblResizeDest = ((double)szToResize.Width / szToResize.Height);

            if(dblResizeSrc > dblResizeDest)
            {
                rectImage.Y = 0;
                rectImage.Height = szOriginal.Height;
                rectImage.Width = (int)(szOriginal.Height * dblResizeDest);
                rectImage.X = (int)((((double)szOriginal.Width / 2) - ((double)rectImage.Width / 2)));
            }
            else
            {
                // Otherwise the source is relatively taller, or has the same ratio. It gets the
                // full width, a height of width divided by the ratio, and is centred vertically;
                // equal ratios yield the whole of szOriginal.
                rectImage.X = 0;
                rectImage.Width = szOriginal.Width;
                rectImage.Height = (int)(szOriginal.Width * (1 / dblResizeDest));
                rectImage.Y = (int)(((double)szOriginal.Height / 2) - ((double)rectImage.Height / 2));
            }

            // Le rectangle de destination est stocké avec les dimensions de l'image d'origine,
            // pour vérifier la prochaine comparaison s'il n'y a pas de raison de recalculer le rectangle
            szImage = szOriginal;
            szControl = szToResize;
            return rectImage;
        }

        /// <summary>
        /// Reset the device, leaves a blank screen if fails
        /// </summary>
        private void DoResetDevice()
        {
            // The reset runs on the thread that owns the window. Calls from any other thread are
            // marshalled to the UI thread and block until it has finished.
            if(this.InvokeRequired)
            {
                this.Invoke(new AssignmentControlInvoker(DoResetDevice));
                return;
            }

            Logging.LogInformation(Logging.cs_uScreenTransfer, "Debut reset device");
            // Default-pool resources must be released before Reset, otherwise Reset fails.
            DisposeSurface();
            dev.Reset(pp);
            // Cleared only after a reset that did not throw. A reset that throws leaves the flag
            // set, so the next CheckDevice tries again.
            bDeviceRecovering = false;
        }

        /// <summary>
        /// returns the texResized surface
        /// </summary>
        /// <returns></returns>
        private Surface GetSurface()
        {
            // Returns the lazily created texResized. It returns null when ImageSize is still zero
            // or when surface creation failed, and runs under oDevice so creation cannot overlap
            // DisposeSurface.
            Surface source = null;
            lock(oDevice)
            {
                if(texResized == null)
                {
                    if(szImageRd.Height == 0 || szImageRd.Width == 0)
                    {
                        return null;
                    }
                    try
                    {
                        InitTextures();
                    }
                    catch(Exception)
                    {
                        System.Diagnostics.Trace.WriteLine("Error init on d3d");
                        return null;
                    }
                }

                if(texResized != null)
                {
                    source = texResized;
                }
            }
            return source;
        }

        /// <summary>
        /// checks the state of the device and try to recover it if necessary
        /// </summary>
        private void CheckDevice()
        {
            // In fallback mode there is no device to check.
            if(fDeviceCreationFailed) return;

            lock(oRenderLock)
            {
                try
                {
                    int iStatus = 0;
                    // While a reset is already pending, the cooperative level is not queried
                    // again.
                    if(!bDeviceRecovering)
                    {
                        dev.CheckCooperativeLevel(out iStatus);
                        if(iStatus == -2005530519) // -2005530519= Device not reset
                        {
                            bDeviceRecovering = true;
                        }
                    }
                }
                catch(Exception exc)
                {
                    Trace.WriteLine("Error device2");
                    Trace.WriteLine("Message: " + exc.Message + "   Stack: " + exc.StackTrace);
                }

                // Kept apart from the query above so a failed query does not stop a pending reset
                // from being attempted.
                try
                {
                    // try to reset the device
                    if(bDeviceRecovering)
                    {
                        DoResetDevice();
                    }
                }
                catch(Exception exc)
                {
                    Trace.WriteLine("Error device3");
                    Trace.WriteLine("Message: " + exc.Message + "   Stack: " + exc.StackTrace);
                }
            }
        }

        /// <summary>
        /// Renders a RawBitmap which is the image received
        /// </summary>
        /// <param name="bmp"></param>
        public void Render(RawBitmap bmp)
        {
            // Nothing is drawn while the control has an empty size, and the frame is not cached
            // either.
            if(bZeroSize) return;

            if(fDeviceCreationFailed)
            {
                // Fallback mode draws through the PictureBox and skips Direct3D entirely.
                DrawToPictureBox(bmp);
                return;
            }

            // Gives a lost or resized device a chance to be reset before this frame is drawn.
            CheckDevice();
            // A null frame clears the view to black and forgets the cached frame, so later
            // repaints stay black too.
            if(bmp == null)
            {
                imgLastBmpSent = null;
                RenderSurface(null);
                return;
            }

            Surface source = null;
            try
            {
                lock(oRenderLock)
                {
                    lock(oDevice)
                    {
                        // controle des surfaces
                        source = this.GetSurface();
                        // controls of the last received image
                        if(imgLastBmpSent == null || imgLastBmpSent.Size != bmp.Size)
                        {
                            // The cache buffer is reallocated only when the frame size changes;
                            // otherwise the same buffer is reused.
                            imgLastBmpSent = new RawBitmap(bmp.Width, bmp.Height, bmp.PixelFormat);
                        }
                        // OnPaint passes the cache itself back in, and in that case the copy is
                        // skipped.
                        if(imgLastBmpSent != bmp)
                        {
                            BitmapTools.CopyBitmap(bmp, imgLastBmpSent);
                        }
                        // If GetSurface returned null, the lock inside this call throws. The
                        // general catch below logs the message and the frame is skipped.
                        RenderToSurface(bmp, source);

                        // rendering
                        RenderSurface(source);
                    }
                }
            }
            catch(DeviceLostException)
            {
                // Only logged here. Recovery relies on bDeviceRecovering, which RenderSurface or
                // CheckDevice sets on a failure.
                Trace.WriteLine("device perdu");
            }
            catch(DeviceNotResetException)
            {
                Trace.WriteLine("device non réinitialisé");
            }
            catch(Exception exc)
            {
                Trace.WriteLine("Message: " + exc.Message);
            }
        }


        /// <summary>
        /// renders the RawBitmap in the surface SurfaceD3D
        /// </summary>
        /// <param name="bmp"></param>
        /// <param name="surface"></param>
        private unsafe void RenderToSurface(RawBitmap bmp, Surface surface)
        {
            int nY;

            // The managed surface object serializes access. Its memory is then mapped with
            // Discard, since every row is overwritten below.
            lock(surface)
            {
                GraphicsStream gsBitmap = null;
                int pitch = 0;
                try
                {
                    gsBitmap = surface.LockRectangle(LockFlags.Discard, out pitch);
                }
                catch(Exception)
                {
                    Trace.WriteLine("Error on texture locking");
                    return;
                }

                System.IntPtr dstData = gsBitmap.InternalData;
                if(dstData == IntPtr.Zero)
                {
                    Trace.WriteLine("Error on texture locking");
                    return;
                }

                try
                {
                    byte* dstImage = (byte*)dstData;
                    byte* srcImage = (byte*)bmp.Scan0;
                    // memory copying 
                    for(nY = 0; nY < bmp.Height; nY++)
                    {
                        // Rows are copied one at a time because the surface pitch and the bitmap
                        // stride can include different padding. Each row moves Width*4 bytes, for
                        // example 4096 bytes for a width of 1024, so the frame must be 32 bits per
                        // pixel and no wider than the surface.
                        MemCpy.Invoke(dstImage + nY * pitch, srcImage + nY * bmp.Stride, bmp.Width * 4);
                    }
                }
                catch(Exception)
                {
                    Trace.WriteLine("Error on texture update");
                    // The surface is unlocked on the error path as well as after a successful
                    // copy.
                    surface.UnlockRectangle();
                    return;
                }
                surface.UnlockRectangle();
            }
        }

        /// <summary>
        /// Upstream rendering of the texResized surface
        /// </summary>
        /// <param name="surfSource"></param>
        private void RenderSurface(Surface surfSource)
        {
            if(bZeroSize)
                return;

            lock(oRenderLock)
            {
                try
                {
                    // Each presented frame stops a running screen saver and asks the system to
                    // keep the display and machine awake. Dispose later hands this back with
                    // ES_CONTINUOUS.
                    if(ScreenSaver.IsScreenSaverActive()) ScreenSaver.KillScreenSaver();
                    ScreenSaver.SetThreadExecutionState(ScreenSaver.EXECUTION_STATE.ES_DISPLAY_REQUIRED |
                                                        ScreenSaver.EXECUTION_STATE.ES_SYSTEM_REQUIRED);
                    // nothing to show
                    if(surfSource == null)
                    {
                        // With no source, the back buffer is cleared to black and presented, which
                        // blanks the view.
                        dev.BeginScene();
                        dev.Clear(ClearFlags.Target, Color.Black, 0.0f, 0);
                        dev.EndScene();
                        dev.Present();
                        return;
                    }
                    lock(surfSource)
                    {
                        Rectangle rSource = new Rectangle(0, 0, surfSource.Description.Width,
                                                          surfSource.Description.Height);
                        dev.BeginScene();
                        dev.Clear(ClearFlags.Target, Color.Black, 0.0f, 0);
                        Microsoft.DirectX.Direct3D.Surface backBuffer = dev.GetBackBuffer(0, 0, BackBufferType.Mono);
                        // Fits the source's aspect ratio into the back buffer. The black bars
                        // around it come from the Clear above.
                        Rectangle rDestination = GetResizeRect(
                            new Size(backBuffer.Description.Width, backBuffer.Description.Height),
                            new Size(rSource.Width, rSource.Height));
                        // Linear filtering smooths the scaling the GPU does between source and
                        // back buffer sizes.
                        dev.StretchRectangle(surfSource, rSource, backBuffer, rDestination, TextureFilter.Linear);

                        dev.EndScene();
                        dev.Present();
                        // The back buffer reference obtained for this frame is released after
                        // Present.
                        backBuffer.Dispose();
                    }
                }
                catch(DeviceLostException)
                {
                    Trace.WriteLine("device perdu");
                    // Any failure while drawing marks the device for reset, which the next
                    // CheckDevice carries out.
                    bDeviceRecovering = true;
                }
                catch(DeviceNotResetException)
                {
                    Trace.WriteLine("device non réinitialisé");
                    bDeviceRecovering = true;
                }
                catch(Exception exc)
                {
                    Trace.WriteLine("Message: " + exc.Message);
                    // Drapeau pour reset
                    bDeviceRecovering = true;
                }
            }
        }

        #endregion

        #region Affichage du fullscreen si nécessaire

        private void DrawToPictureBox(RawBitmap bmp)
        {
            // Only available in fallback mode.
            if(pbFullscreenWarning == null) return;

            DateTime date = DateTime.Now;

            // Frames arriving within 1000 ms of the last shown one are dropped; at 30 frames per
            // second, about one frame in thirty is displayed.
            if((date - dateLastDrawing).TotalMilliseconds < 1000)
                return;

            dateLastDrawing = date;

            // The old image is disposed only after the new one has been assigned, so the
            // PictureBox never holds a disposed image.
            Image imagePrevious = pbFullscreenWarning.Image;
            pbFullscreenWarning.Image = bmp.ToBitmap();
            if(imagePrevious != null) imagePrevious.Dispose();
            pbFullscreenWarning.Refresh();
            pbFullscreenWarning.Invalidate();
        }

        /// <summary>
        /// Repaints the last cached frame. TryEnter keeps the UI thread from blocking while a
        /// render holds oRenderLock; that paint is simply skipped.
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs pe)
        {
            //do not lock  execution thread because of forms
            if(!Monitor.TryEnter(oRenderLock))
                return;

            try
            {
                if(fDeviceCreationFailed)
                {
                    // In fallback mode, the PictureBox child paints the frame itself.
                    base.OnPaint(pe);
                    return;
                }

                // No device available
                if(dev == null)
                {
                    return;
                }
            }
            catch(Exception)
            {
                // maybe a dispose issue
            }
            finally
            {
                // The lock is released before Render, which takes oRenderLock and oDevice again on
                // its own.
                Monitor.Exit(oRenderLock);
            }

            try
            {
                // Passing the cache makes Render skip its copy step; a null cache clears the view
                // to black.
                this.Render(imgLastBmpSent);
            }
            catch(Exception)
            {
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// utilisé pour le designer
        /// </summary>
        public PictureBoxSizeMode SizeMode
        {
            get
            {
                // Fixed at Zoom; the setter ignores whatever value it is given.
                return PictureBoxSizeMode.Zoom;
            }
            set
            {
            }
        }

        #endregion

        #region Surcharges

        /// <summary>
        /// utilisé pour le designer
        /// </summary>
        /// <param name="pevent"></param>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }

        #endregion

        #region Events

        public event delegateScreenViewDisposing OnScreenViewDisposing;

        /// <summary>
        /// Clears CanInvoke and tells subscribers the view is going away. Dispose calls it before
        /// releasing anything, and other code can call it earlier because it is public.
        /// </summary>
        public void GetOut()
        {
            fInvoke = false;
            if(OnScreenViewDisposing != null) OnScreenViewDisposing();
        }

        /// <summary>
        /// Raised on every KeyDown after the key has been queued, whether or not inputs are being
        /// captured.
        /// </summary>
        public event delegateKeyPressed KeyPressed;

        #endregion

        #region Dispose

        /// <summary>
        /// Let's clean the house
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            Logging.LogInformation(Logging.cs_uScreenTransfer, "Debut ScreenView::Dispose");

            // Let's disconnect the events
            Logging.LogInformation(Logging.cs_uScreenTransfer, "déconnexion des events");
            // Input handlers are removed first so no new input is queued during teardown;
            // SizeChanged stays subscribed.
            LostFocus -= new EventHandler(ScreenView_LostFocus);
            KeyDown -= new KeyEventHandler(ScreenView_KeyDown);
            KeyUp -= new KeyEventHandler(ScreenView_KeyUp);
            MouseClick -= new MouseEventHandler(ScreenView_MouseClick);

            MouseMove -= new MouseEventHandler(ScreenView_MouseMove);
            MouseDown -= new MouseEventHandler(ScreenView_MouseDown);
            MouseUp -= new MouseEventHandler(ScreenView_MouseUp);
            MouseWheel -= new MouseEventHandler(ScreenView_VMouseWheel);

            // Stop invoking
            Logging.LogInformation(Logging.cs_uScreenTransfer, "Désactivation du thread de rendu");
            // Raises OnScreenViewDisposing while the device and bitmaps still exist.
            GetOut();

            if(components != null)
            {
                Logging.LogInformation(Logging.cs_uScreenTransfer, "Dispose components");
                components.Dispose();
                components = null;
            }

            Logging.LogInformation(Logging.cs_uScreenTransfer, "Dispose la BMP souris");
            if(CursorBitmap != null)
            {
                CursorBitmap.Dispose();
                CursorBitmap = null;
            }

            if(dev != null)
            {
                Logging.LogInformation(Logging.cs_uScreenTransfer, "Dispose le device");
                // The device's event handlers are detached before the device is disposed.
                dev.DeviceLost -= new EventHandler(DeviceLost);
                dev.DeviceResizing -= new CancelEventHandler(dev_DeviceResizing);
                Logging.LogInformation(Logging.cs_uScreenTransfer, "Fin Dispose le device");
                dev.Dispose();
                dev = null;
            }

            // Releases the display-required request made in RenderSurface.
            ScreenSaver.SetThreadExecutionState(ScreenSaver.EXECUTION_STATE.ES_CONTINUOUS);
            Logging.LogInformation(Logging.cs_uScreenTransfer, "Appel de base.Dispose(" + disposing.ToString() + ")");
            base.Dispose(disposing);
        }

        #endregion

        #region Mouse and keyboard 

        /// <summary>
        /// indicateur état conditionnel permettant un contrôle d'appel de la méthode,
        /// utilisé pour éviter que Invoke soit appelé après que la form soit Disposée
        /// </summary>
        public bool CanInvoke
        {
            get
            {
                return this.fInvoke;
            }
        }

        /// <summary>
        /// updates the zero size flag when the control is resized
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ScreenView_SizeChanged(object sender, EventArgs e)
        {
            // Size.IsEmpty is true only when both width and height are zero, so a control of 0x100
            // still counts as non-empty.
            bZeroSize = Size.IsEmpty;
        }

        /// <summary>
        /// Validation des touches pour pouvoir capter les 
        /// touches spéciales tells que CTRL+C....
        /// </summary>
        /// <param name="keyData"></param>
        /// <returns></returns>
        protected override bool IsInputKey(Keys keyData)
        {
            // Every key, including arrows and Tab, counts as input and reaches KeyDown instead of
            // being used for focus navigation.
            return true;
        }

        /// <summary>
        /// Initalisation des composants contrôlés par le designer
        /// Ne pas modifier ce code
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ScreenView));

            imageCursors = new ImageList(this.components);
            SuspendLayout();

            //
            // imageCursors
            //
            imageCursors.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageCursors.ImageStream")));
            imageCursors.TransparentColor = System.Drawing.Color.Transparent;
            imageCursors.Images.SetKeyName(0, "");
            // 
            // ScreenView
            //
            SizeChanged += new EventHandler(ScreenView_SizeChanged);
            ResumeLayout(false);
        }

        public bool CaptureInputs
        {
            get
            {
                return fCaptureInputs;
            }
            set
            {
                // Switching capture on or off drains the queue and discards its contents, so
                // inputs from before the switch are not sent.
                if(fCaptureInputs != value)
                {
                    GetInputs();
                }
                fCaptureInputs = value;
            }
        }

        public bool DebugTrace
        {
            get
            {
                return fDebugTrace;
            }
            set
            {
                // When set, KeyDown writes each key value to the trace.
                fDebugTrace = value;
            }
        }

        /// <summary>
        /// Thread-safe method allowing to retrieve the entries
        /// </summary>
        /// <returns></returns>
        public INPUT[] GetInputs()
        {
            // Copies all queued entries into a new array and empties the queue in one locked step.
            // With nothing queued it returns an empty array, not null.
            lock(alInputsQueue)
            {
                Monitor.Enter(alInputsQueue); // thread-safe

                try
                {
                    INPUT[] list = new INPUT[alInputsQueue.Count];
                    alInputsQueue.CopyTo(list);
                    alInputsQueue.Clear();

                    return list;
                }
                finally
                {
                    Monitor.Exit(alInputsQueue);
                }
            }
        }

        /// <summary>
        /// Returns the position of the local pointer converted to the remote screen
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        private PointF GetServerCoordsOfClientPos(Point point)
        {
            // With any zero dimension, the point maps to the top-left corner (0,0).
            if(Width == 0 || Height == 0 || szImageRd.Width == 0 || szImageRd.Height == 0) return new PointF(0, 0);

            double dblMouseResizeDest = (double)szImageRd.Width / szImageRd.Height;
            double x, y, dbldx, dbldy, dblFactor, dblDrawHeight, dblDrawWidth;

            // Original coordinates
            double dblMouseResizeSrc = (double)Width / Height;
            x = point.X;
            y = point.Y;

            // Resize factor
            if(dblMouseResizeDest > dblMouseResizeSrc)
            {
                // resize factor
                dblFactor = (double)szImageRd.Width / Width;
                // The remote image is relatively wider than the control: it fills the width, with
                // bands above and below. Example: a control of 800x600 and an image of 1920x1080
                // turn x 400 into 960. The drawn height is 800/1920*1080 = 450 and the offset is
                // (600-450)/2 = 75, so y 300 becomes (300-75)/0.4167 = 540.
                x *= dblFactor;

                // size of the image with actual window's ratio
                dblFactor = (double)Width / szImageRd.Width;
                dblDrawHeight = dblFactor * szImageRd.Height;

                // image display offset
                dbldy = Height - dblDrawHeight;
                dbldy /= 2;

                // Y after compensating for the image offset
                y -= dbldy;

                // Ratio between the server resolution and client resolution
                y /= dblFactor;
            }
            else
            {
                // resize factor
                dblFactor = (double)szImageRd.Height / Height;
                // The remote image is relatively taller, or has the same ratio: it fills the
                // height, with bands left and right, so x loses the horizontal offset before it is
                // scaled.
                y *= dblFactor;

                // size of the image with actual window's ratio
                dblFactor = (double)Height / szImageRd.Height;
                dblDrawWidth = dblFactor * szImageRd.Width;

                // image display offset
                dbldx = Width - dblDrawWidth;
                dbldx /= 2;

                x -= dbldx;
                x /= dblFactor;
            }

            // maintenance of the amount within the Rectange
            x = Math.Min(Math.Max(x, 0), szImageRd.Width - 1);
            // Points that fall in the bands are clamped to the nearest image edge.
            y = Math.Min(Math.Max(y, 0), szImageRd.Height - 1);

            // X is a percentage expressed between 0 and 1
            x /= szImageRd.Width;
            // The result is a fraction of the image; for example, (960,540) in 1920x1080 gives
            // (0.5,0.5).
            y /= szImageRd.Height;

            return new PointF((float)x, (float)y);
        }

        /// <summary>
        /// Checks if the mouse is outside the remote screen
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        private bool MouseIsOutOfControl(Point point)
        {
            if(!fCaptureInputs)
                // Event registration has stopped we return true to let
                // the mouse return to the client screen
                return true;

            Size s = Size;

            // Points outside the panel's bounds are ignored by MouseMove.
            return point.X < 0 || point.X >= s.Width || point.Y < 0 || point.Y >= s.Height;
        }

        void ScreenView_LostFocus(object sender, EventArgs e)
        {
            // Queues a custom entry signalling that the view lost focus; it is queued only while
            // capturing.
            CustomAddInput(Input.CUSTOM_LOSTFOCUS);
        }

        #region Adding inputs

        /// <summary>
        /// Adds a mouse message to send it
        /// </summary>
        /// <param name="dwMessage"></param>
        /// <param name="e"></param>
        private void MouseAddInput(int dwMessage, MouseEventArgs e, int dwMouseData)
        {
            if(!fCaptureInputs)
                return;

            lock(alInputsQueue)
            {
                Monitor.Enter(alInputsQueue); // for thread-safe

                try
                {
                    INPUT input = new INPUT();
                    // The position comes from the event, so clicks and wheel events also carry the
                    // current pointer location.
                    PointF point = GetServerCoordsOfClientPos(e.Location);
                    input.type = Input.INPUT_MOUSE;
                    // The 0..1 fraction is scaled to the int range; for example, 0.5 becomes
                    // 1073741823.
                    input.mi.dx = (int)(point.X * int.MaxValue);
                    input.mi.dy = (int)(point.Y * int.MaxValue);
                    input.mi.dwExtraInfo = 0x524D;
                    input.mi.time = 0;
                    // Holds the wheel delta or the X-button number depending on the event, and 0
                    // for other buttons and for moves.
                    input.mi.mouseData = dwMouseData;
                    // dx and dy are read as absolute positions rather than deltas.
                    input.mi.dwFlags = dwMessage | Input.MOUSEEVENTF_ABSOLUTE;
                    alInputsQueue.Add(input);
                }
                finally
                {
                    Monitor.Exit(alInputsQueue);
                }
            }
        }

        private void CustomAddInput(int message)
        {
            try
            {
                // Unlike the other add methods, errors here are caught and written to the trace.
                if(!fCaptureInputs)
                    return;

                lock(alInputsQueue)
                {
                    Monitor.Enter(alInputsQueue); // for thread-safe

                    try
                    {
                        INPUT input = new INPUT();
                        // Types start above the Win32 range of 0 to 2, so the receiver can tell
                        // these control entries from real input. LostFocus passes CUSTOM_LOSTFOCUS
                        // and so queues type 4 with no key data.
                        input.type = Input.INPUT_CUSTOM + message;
                        alInputsQueue.Add(input);
                    }
                    finally
                    {
                        Monitor.Exit(alInputsQueue);
                    }
                }
            }
            catch(Exception exc)
            {
                System.Diagnostics.Trace.WriteLine(exc.ToString());
            }
        }

        /// <summary>
        /// Ajoute un message clavier à envoyer
        /// </summary>
        /// <param name="dwMessage"></param>
        /// <param name="e"></param>
        private void KeyboardAddInput(int dwMessage, KeyEventArgs e)
        {
            if(!fCaptureInputs)
                return;

            lock(alInputsQueue)
            {
                Monitor.Enter(alInputsQueue); // for thread-safe

                try
                {
                    INPUT input = new INPUT();
                    input.type = Input.INPUT_KEYBOARD;
                    // The virtual-key code is sent with no scan code; dwFlags carries the down or
                    // up flag chosen by the caller.
                    input.ki.wVk = (ushort)e.KeyValue;
                    input.ki.wScan = 0;
                    input.ki.time = 0;
                    input.ki.dwExtraInfo = 0;
                    input.ki.dwFlags = dwMessage;
                    alInputsQueue.Add(input);
                }
                finally
                {
                    Monitor.Exit(alInputsQueue);
                }
            }
        }

        #endregion

        #region Actions clavier/souris

        /// <summary>
        /// Souris cliquée, le focus s'envoi sur le client
        /// 
        /// NOTE : Rien trouvé qui me permette d'activer le focus de la
        /// fenêtre dans un façon softée
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ScreenView_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Clicking gives the panel keyboard focus, so key events start reaching its handlers.
            if(!this.Focused) this.Focus();
        }

        /// <summary>
        /// on the mouse wheel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ScreenView_VMouseWheel(object sender, MouseEventArgs e)
        {
            // e.Delta, a multiple of 120 per notch on a standard wheel, travels in mouseData.
            MouseAddInput(Input.MOUSEEVENTF_WHEEL, e, e.Delta);
        }

        /// <summary>
        /// mouse up
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ScreenView_MouseUp(object sender, MouseEventArgs e)
        {
            // The X buttons share one flag and are told apart by a mouseData of 1 or 2; any other
            // button value is ignored.
            int input = 0;
            int inputType;

            switch(e.Button)
            {
                case MouseButtons.Left:
                    inputType = Input.MOUSEEVENTF_LEFTUP;
                    break;
                case MouseButtons.Right:
                    inputType = Input.MOUSEEVENTF_RIGHTUP;
                    break;
                case MouseButtons.Middle:
                    inputType = Input.MOUSEEVENTF_MIDDLEUP;
                    break;
                case MouseButtons.XButton1:
                    input = 1;
                    inputType = Input.MOUSEEVENTF_XUP;
                    break;
                case MouseButtons.XButton2:
                    input = 2;
                    inputType = Input.MOUSEEVENTF_XUP;
                    break;
                default:
                    return;
            }
            MouseAddInput(inputType, e, input);
        }

        /// <summary>
        /// Souris pressée
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ScreenView_MouseDown(object sender, MouseEventArgs e)
        {
            // Mirrors ScreenView_MouseUp, using the down flags.
            int input = 0;
            int inputType;

            switch(e.Button)
            {
                case MouseButtons.Left:
                    inputType = Input.MOUSEEVENTF_LEFTDOWN;
                    break;
                case MouseButtons.Right:
                    inputType = Input.MOUSEEVENTF_RIGHTDOWN;
                    break;
                case MouseButtons.Middle:
                    inputType = Input.MOUSEEVENTF_MIDDLEDOWN;
                    break;
                case MouseButtons.XButton1:
                    input = 1;
                    inputType = Input.MOUSEEVENTF_XDOWN;
                    break;
                case MouseButtons.XButton2:
                    input = 2;
                    inputType = Input.MOUSEEVENTF_XDOWN;
                    break;
                default:
                    return;
            }
            // fire the input
            MouseAddInput(inputType, e, input);
        }

        /// <summary>
        /// Souris déplacée
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ScreenView_MouseMove(object sender, MouseEventArgs e)
        {
            // This also returns while capturing is off, because MouseIsOutOfControl reports true
            // then.
            if(MouseIsOutOfControl(e.Location)) return;

            DateTime dtNow = DateTime.Now;

            // Example: moves at 0, 30 and 60 ms queue only the first and the last. The 30 ms
            // position is dropped, not delayed.
            if(e.Location != pointPrevMove)
            {
                // If the movements occur too close together we do not need to re-send the mouse position
                if((dtNow - BeginMouseMove).TotalMilliseconds > 50)
                {
                    BeginMouseMove = dtNow;
                    pointPrevMove = e.Location;

                    MouseAddInput(Input.MOUSEEVENTF_MOVE, e, 0);
                }
            }
        }

        /// <summary>
        /// keyboard key released
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ScreenView_KeyUp(object sender, KeyEventArgs e)
        {
            // Uses the same virtual-key code as the matching down event, with the key-up flag.
            KeyboardAddInput(Input.KEYEVENTF_KEYUP, e);
        }

        /// <summary>
        /// keyboard key pressed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void ScreenView_KeyDown(object sender, KeyEventArgs e)
        {
            if(fDebugTrace)
                System.Diagnostics.Trace.WriteLine(e.KeyValue.ToString());

            KeyboardAddInput(Input.KEYEVENTF_KEYDOWN, e);

            // Subscribers are notified after queueing, even when capture is off.
            if(KeyPressed != null) KeyPressed(e);
        }

        #endregion

        #endregion
    }
}
