/*
 * Holds the constants, structure layouts and user32 imports for injecting mouse and keyboard
 * events with SendInput. A caller fills an INPUT array, sets type to match the filled member, and
 * passes the array with its count and the byte size of one INPUT.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenTransfer
{
    public class Input
    {
        public const int INPUT_MOUSE = 0;
        public const int INPUT_KEYBOARD = 1;
        public const int INPUT_HARDWARE = 2;
        /// <summary>
        /// INPUT_MOUSE through INPUT_HARDWARE select which member of INPUT is read; INPUT_CUSTOM
        /// and CUSTOM_LOSTFOCUS are values this program defines alongside them.
        /// </summary>
        public const int INPUT_CUSTOM = 3;

        public const int KEYEVENTF_EXTENDEDKEY = 0x0001;
        /// <summary>
        /// Key down is flag value 0, so a press is sent by leaving KEYEVENTF_KEYUP clear.
        /// </summary>
        public const int KEYEVENTF_KEYDOWN = 0x0000;
        public const int KEYEVENTF_KEYUP = 0x0002;
        public const int KEYEVENTF_UNICODE = 0x0004;
        public const int KEYEVENTF_SCANCODE = 0x0008;

        /// <summary>
        /// Placed in MOUSEINPUT.mouseData together with MOUSEEVENTF_XDOWN or MOUSEEVENTF_XUP to
        /// name the extra button.
        /// </summary>
        public const int XBUTTON1 = 0x0001;
        public const int XBUTTON2 = 0x0002;

        public const int MOUSEEVENTF_MOVE = 0x0001;
        public const int MOUSEEVENTF_LEFTDOWN = 0x0002;
        public const int MOUSEEVENTF_LEFTUP = 0x0004;
        public const int MOUSEEVENTF_RIGHTDOWN = 0x0008;
        public const int MOUSEEVENTF_RIGHTUP = 0x0010;
        public const int MOUSEEVENTF_MIDDLEDOWN = 0x0020;
        public const int MOUSEEVENTF_MIDDLEUP = 0x0040;
        public const int MOUSEEVENTF_XDOWN = 0x0080;
        public const int MOUSEEVENTF_XUP = 0x0100;
        /// <summary>
        /// With this flag, mouseData carries the signed wheel movement.
        /// </summary>
        public const int MOUSEEVENTF_WHEEL = 0x0800;
        public const int MOUSEEVENTF_VIRTUALDESK = 0x4000;
        /// <summary>
        /// With this flag, dx and dy are normalized coordinates from 0 to 65535 across the screen
        /// instead of relative movement.
        /// </summary>
        public const int MOUSEEVENTF_ABSOLUTE = 0x8000;

        [StructLayout(LayoutKind.Sequential, Pack = 4)] // Ensure alignment on 32- and 64-bit systems
        public struct MOUSEINPUT
        {
            public Int32 dx;
            public Int32 dy;
            public Int32 mouseData;
            public Int32 dwFlags;
            public Int32 time;
            public Int32 dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)] // Ensure alignment on 32- and 64-bit systems
        public struct KEYBDINPUT
        {
            public UInt16 wVk;
            public UInt16 wScan;
            public Int32 dwFlags;
            public Int32 time;
            public Int32 dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)] // Ensure alignment on 32- and 64-bit systems
        public struct HARDWAREINPUT
        {
            /// <summary>
            /// The fields are private here, so code outside the struct cannot set them.
            /// </summary>
            int uMsg;
            UInt16 wParamL;
            UInt16 wParamH;
        }

        [StructLayout(LayoutKind.Explicit, Pack = 4)] // Ensure alignment on 32- and 64-bit systems
        public struct INPUT
        {
            [FieldOffset(0)]
            public Int32 type;
            [FieldOffset(4)]
            public MOUSEINPUT mi;
            [FieldOffset(4)]
            public KEYBDINPUT ki;
            [FieldOffset(4)]
            public HARDWAREINPUT hi;
        };

        [DllImport("user32.dll")]
        public static extern short VkKeyScan(char ch);

        /// <summary>
        /// uMapType selects the conversion, for example virtual-key code to scan code.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(uint uCode, uint uMapType);

        [DllImport("User32.dll")]
        public static extern uint SendInput(uint numberOfInputs,
           [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0, SizeConst = 1)]INPUT[] input/*INPUT *pInputs*/,
           int structSize /*int cbSize*/);

        [DllImport("user32.dll")]
        public static extern IntPtr GetMessageExtraInfo();

        public const int CUSTOM_LOSTFOCUS = 1;
    }
}
