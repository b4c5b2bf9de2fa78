/*
 * Detects whether a screen saver is running and closes it, using Win32 calls through P/Invoke.
 * KillScreenSaver first tries to open the screen-saver desktop and post a close message to each
 * visible window on it. If that desktop cannot be opened, it posts the close message to the
 * current foreground window instead. It then polls IsScreenSaverActive until the saver reports
 * stopped or about one second has passed.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Microsoft.DirectX.Direct3D;
using System.Threading;

namespace ScreenTransfer {
    public static class ScreenSaver {

        // ExecutionState flags
        [FlagsAttribute]
        public enum EXECUTION_STATE : uint {
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
        }

        /// <summary>
        /// Enables an application to inform the system that it is in use, thereby preventing the system from entering sleep or turning off the display while the application is running
        /// </summary>
        /// <param name="esFlags"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        /// <summary>
        /// Two overloads of the same export, differing only in whether the output parameter is
        /// marshalled as an int or a bool.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SystemParametersInfo(int uAction, int uParam, ref int lpvParam, int fuWinIni);

        [DllImport("user32.dll")]
        static extern bool SystemParametersInfo(int uAction, int uParam, ref bool lpvParam, int fuWinIni);

        [DllImport("user32.dll")]
        static extern int PostMessage(IntPtr hWnd, int wMsg, int wParam, int lParam);

        [DllImport("user32.dll")]
        static extern IntPtr OpenDesktop(string lpszDesktop, int Flags, bool Inherit, uint DesiredAccess);

        [DllImport("user32.dll")]
        static extern bool CloseDesktop(IntPtr hDesktop);

        [DllImport("user32.dll")]
        static extern bool EnumDesktopWindows(IntPtr hDesktop, EnumDesktopWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr windowHandle);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Callback for EnumDesktopWindows; returning true lets the enumeration continue to the
        /// next window.
        /// </summary>
        delegate bool EnumDesktopWindowsProc(IntPtr desktopHandle, IntPtr lParam);

        public static bool IsScreenSaverActive() {
            // active starts at 1 and the call's return value is ignored, so if the call does not
            // write to active the method reports the saver as active.
            int active = 1;
            SystemParametersInfo(0x0072, 0, ref active, 0);
            return (active == 1);
        }

        public static void KillScreenSaver() {
            const int WM_CLOSE = 0x0010;
            IntPtr hDesktop = OpenDesktop("Screen-saver", 0, false, 0x0080 | 0x0001);
            if (hDesktop != IntPtr.Zero)
            {
                // The callback returns true for every window so all windows on the desktop are
                // visited, but only visible ones get the close message.
                EnumDesktopWindows(hDesktop, new EnumDesktopWindowsProc((hWnd, lParam) => {
                    if (IsWindowVisible(hWnd)){
                        PostMessage(hWnd, WM_CLOSE, 0, 0);
                    }
                    return true;
                }), IntPtr.Zero);
                CloseDesktop(hDesktop);
            } else{
                IntPtr foregroundWindow = GetForegroundWindow();
                PostMessage(foregroundWindow, WM_CLOSE, 0, 0);
            }
            // Waits in 100 ms steps while the saver still reports active and gives up after ten
            // steps (about one second), so the caller is not blocked indefinitely if the close
            // message has no effect.
            for (int i = 1000; IsScreenSaverActive() && (i > 0); i -= 100)
            {
                Thread.Sleep(100);
            }
        }
    }
}
