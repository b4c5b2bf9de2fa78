using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ScreenTransfer.Tests
{
    public class ScreenViewTests
    {
        /// <summary>
        /// Raises the control's events through the protected On... methods, so the handlers that
        /// ScreenView's constructor joins run as they do for a real mouse and keyboard.
        /// </summary>
        class InputView : ScreenView
        {
            public void MoveMouse(int x, int y) { OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); }
            public void Down(MouseButtons b, int x, int y) { OnMouseDown(new MouseEventArgs(b, 1, x, y, 0)); }
            public void Up(MouseButtons b, int x, int y) { OnMouseUp(new MouseEventArgs(b, 1, x, y, 0)); }
            public void Wheel(int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 400, 300, delta)); }
            public void KeyDownUp(Keys key) { OnKeyDown(new KeyEventArgs(key)); OnKeyUp(new KeyEventArgs(key)); }
            public void LoseFocus() { OnLostFocus(EventArgs.Empty); }
        }

        static RawBitmap RedBlueFrame(int width, int height)
        {
            RawBitmap frame = new RawBitmap(width, height, PixelFormat.Format32bppRgb);
            using (Bitmap b = new Bitmap(width, height, PixelFormat.Format32bppRgb))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.FillRectangle(Brushes.Red, 0, 0, width / 2, height);
                    g.FillRectangle(Brushes.Blue, width / 2, 0, width - width / 2, height);
                }
                BitmapTools.CopyBitmap(b, frame);
            }
            return frame;
        }

        /// <summary>
        /// Pumps messages and waits so the paint has reached the screen before it is copied. The
        /// form has to be shown and uncovered for the pixels to match.
        /// </summary>
        static Bitmap Screenshot(Control c)
        {
            Application.DoEvents();
            Thread.Sleep(200);
            Application.DoEvents();
            Bitmap shot = new Bitmap(c.Width, c.Height);
            using (Graphics g = Graphics.FromImage(shot))
            {
                g.CopyFromScreen(c.PointToScreen(Point.Empty), Point.Empty, c.Size);
            }
            return shot;
        }

        static void AssertColor(Color expected, Bitmap shot, int x, int y)
        {
            Assert.Equal(expected.ToArgb(), shot.GetPixel(x, y).ToArgb());
        }

        [Fact]
        public void RenderShowsTheFrameFittedAndCentredWithBlackBands()
        {
            // With no border, the 400x300 client area is the whole window that the view fills.
            using (Form form = new Form() { FormBorderStyle = FormBorderStyle.None, ClientSize = new Size(400, 300) })
            using (RawBitmap frame = RedBlueFrame(160, 90))
            {
                ScreenView view = new ScreenView() { Dock = DockStyle.Fill };
                form.Controls.Add(view);
                form.Show();
                view.ImageSize = frame.Size;

                // A 16:9 frame in 400x300 is drawn 400x225 from y 37: bands above and below.
                view.Render(frame);
                using (Bitmap shot = Screenshot(view))
                {
                    // Sample points keep clear of the image edges so rounding of the fitted size
                    // cannot flip them. Here the image spans y 37 to 262.
                    AssertColor(Color.Red, shot, 100, 150);
                    AssertColor(Color.Blue, shot, 300, 150);
                    AssertColor(Color.Black, shot, 200, 20);
                    AssertColor(Color.Black, shot, 200, 280);
                }

                // In 600x200 it is drawn 355x200 from x 122: the bands move to the sides.
                form.ClientSize = new Size(600, 200);
                Application.DoEvents();
                view.Render(frame);
                using (Bitmap shot = Screenshot(view))
                {
                    // The image spans x 122 to 477, with red ending near x 300.
                    AssertColor(Color.Black, shot, 60, 100);
                    AssertColor(Color.Red, shot, 200, 100);
                    AssertColor(Color.Blue, shot, 400, 100);
                    AssertColor(Color.Black, shot, 540, 100);
                }

                // With no frame the whole view is black.
                view.Render(null);
                using (Bitmap shot = Screenshot(view))
                {
                    AssertColor(Color.Black, shot, 200, 100);
                }
            }
        }

        [Fact]
        public void CapturedInputsComeOutInOrderAsWin32Entries()
        {
            // The 1920x1080 image fits the 800x600 view at 800x450, with 75-pixel bands above and
            // below.
            using (InputView view = new InputView() { Size = new Size(800, 600), ImageSize = new Size(1920, 1080) })
            {
                int keysPressed = 0;
                // Counts KeyPressed raises, which happen whether or not inputs are captured.
                view.KeyPressed += e => keysPressed++;
                view.CaptureInputs = true;
                // Moves within 50 ms of the last one are dropped.
                Thread.Sleep(60);
                view.MoveMouse(400, 300);
                view.Down(MouseButtons.Left, 400, 300);
                view.Up(MouseButtons.XButton2, 0, 0);
                view.Wheel(-120);
                view.KeyDownUp(Keys.A);
                view.LoseFocus();

                // Expected order: move, left down, X2 up, wheel, A down, A up, then an entry of
                // type 4 for the lost focus.
                Input.INPUT[] inputs = view.GetInputs();
                Assert.Equal(7, inputs.Length);
                Assert.Equal(new[] { 0, 0, 0, 0, 1, 1, 4 }, Array.ConvertAll(inputs, i => i.type));
                // All four carry the Win32 absolute flag 0x8000, together with move, left-down,
                // X-up and wheel in turn.
                Assert.Equal(new[] { 0x8001, 0x8002, 0x8100, 0x8800 }, Array.ConvertAll(inputs, i => i.mi.dwFlags).Take(4));
                // (400,300) in an 800x600 view of 1920x1080 is the middle of the image.
                Assert.InRange(inputs[0].mi.dx, int.MaxValue / 2 - 64, int.MaxValue / 2 + 64);
                Assert.InRange(inputs[0].mi.dy, int.MaxValue / 2 - 64, int.MaxValue / 2 + 64);
                // (0,0) lies in the band above the image, so y is clamped to its top.
                Assert.Equal(0, inputs[2].mi.dx);
                Assert.Equal(0, inputs[2].mi.dy);
                // In Win32 mouseData, 2 names the second X button.
                Assert.Equal(2, inputs[2].mi.mouseData);
                Assert.Equal(-120, inputs[3].mi.mouseData);
                Assert.Equal((ushort)Keys.A, inputs[4].ki.wVk);
                // A key-down has no flags and only the key-up carries KEYEVENTF_KEYUP.
                Assert.Equal(0, inputs[4].ki.dwFlags);
                Assert.Equal(Input.KEYEVENTF_KEYUP, inputs[5].ki.dwFlags);
                Assert.Equal(1, keysPressed);
                // GetInputs hands out the queued entries and empties the queue.
                Assert.Empty(view.GetInputs());

                view.CaptureInputs = false;
                // Waiting past the 50 ms window means the move below is left out only because
                // capture is off.
                Thread.Sleep(60);
                view.MoveMouse(100, 100);
                view.KeyDownUp(Keys.B);
                view.LoseFocus();
                Assert.Empty(view.GetInputs());
                // The key still raises KeyPressed while capture is off, though nothing is queued.
                Assert.Equal(2, keysPressed);
            }
        }

        [Fact]
        public void DisposeRaisesDisposingAndStopsInvoke()
        {
            ScreenView view = new ScreenView();
            bool canInvokeDuringEvent = true;
            // CanInvoke is read inside the event to show it is already false when the event is
            // raised.
            view.OnScreenViewDisposing += () => canInvokeDuringEvent = view.CanInvoke;
            Assert.True(view.CanInvoke);
            view.Dispose();
            Assert.False(canInvokeDuringEvent);
            Assert.False(view.CanInvoke);
        }
    }
}
