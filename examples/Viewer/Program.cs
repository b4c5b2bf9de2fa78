using System;
using System.Drawing;
using System.Windows.Forms;
using ScreenTransfer;

namespace Viewer
{
    /// <summary>
    /// Shows an image file in a ScreenView as if it were a received frame, and prints what the
    /// view captures of the mouse and keyboard.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            RawBitmap frame = new RawBitmap(new Bitmap(Image.FromFile(args[0])));

            Form form = new Form() { Text = "Viewer - " + args[0], ClientSize = new Size(800, 600) };
            ScreenView view = new ScreenView() { Dock = DockStyle.Fill };
            form.Controls.Add(view);
            view.ImageSize = frame.Size;
            view.CaptureInputs = true;
            view.KeyPressed += e => Console.WriteLine("KeyPressed " + e.KeyCode);

            Timer timer = new Timer() { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Input.INPUT input in view.GetInputs())
                {
                    if (input.type == Input.INPUT_MOUSE)
                        Console.WriteLine("mouse x={0:F3} y={1:F3} flags=0x{2:X} data={3}", (double)input.mi.dx / int.MaxValue,
                            (double)input.mi.dy / int.MaxValue, input.mi.dwFlags, input.mi.mouseData);
                    else if (input.type == Input.INPUT_KEYBOARD)
                        Console.WriteLine("key {0} flags=0x{1:X}", (Keys)input.ki.wVk, input.ki.dwFlags);
                    else
                        Console.WriteLine("type {0}", input.type);
                }
            };
            form.Shown += (s, e) =>
            {
                view.Render(frame);
                timer.Start();
            };
            Application.Run(form);
        }
    }
}
