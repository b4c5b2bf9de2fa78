/*
 * Holds the program-wide settings as static fields, keeps two linked encoding settings within
 * range, builds UDP sockets and supplies a fast block memory copy. The static constructor builds
 * MemCpy when the type is first used, so callers find it set. The Parity and MaxPacketsPerEncoding
 * setters work together: each write to MaxPacketsPerEncoding re-applies the Parity limit, which
 * depends on it. GetUdpClient reads the port, TTL, loopback and socket buffer fields, so changes
 * to them affect only sockets created afterwards. Nested Connection pairs an IP string with its
 * socket, and PerfMonitor writes block timings to trace output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;

namespace ScreenTransfer
{
    public class Common
    {

        public const int ThreadAbortTime = 200;
        public const int SocketReceiveBufferSize = 65536;//0xFFFF
        public const int SocketSendBufferSize = 16 * 1024;//16KB
        public static double ServerMaxFPS = 30;
        public static double ClientMaxFPS = 30;
        public static int TimeToVideoMode = 3000;//in milliseconds
        public static int TimeToFallFromVideoMode = 1000;//in milliseconds
        public static int ServerStartupFullUpdateCount = 1;
        public static int Port = 15525;
        /// <summary>
        /// Computed once during type initialization, so assigning Port later does not move
        /// ControlPort; with the default Port of 15525 it is 15535.
        /// </summary>
        public static int ControlPort = Port + 10;
        public static int TTL = 1;
        public static bool MulticastLoopback = false;
        public static int BlockSize = 32;//encoding block size in pixels
        public static int QualityLow = 30;
        public static int QualityHigh = 60;
        public static int QualityVideo = 25;
        public static int SendingRateKbps = 1024;//in Kbps
        public static int PacketSize = 1450;//Ethernet max:1460 byte size = 1500 - 20(IP) - 8(UDP)-10(ours)
        public static int HighQualityDelay = 1000;//in milliseconds
        public static int Randomized = 1;//This says whether or not to randomize the packet order when sending to gain robustness when there are bursty losses.
        /// <summary>
        /// Read and written through Parity, whose setter clamps the value; the 0.5 default equals
        /// the limit when MaxPacketsPerEncoding is 128.
        /// </summary>
        private static double mParity = 0.5;//this decides how many FEC packets to send
        /// <summary>
        /// The MaxPacketsPerEncoding property clamps writes to 4..128 and re-clamps Parity; a
        /// direct write to this field does neither.
        /// </summary>
        public static short mMaxPacketsPerEncoding = 128;
        /// <summary>
        /// client receiving timeout in seconds.
        /// </summary>
        public static int ReceivingTimeout = 15;
        public static int CaptureDevice = -1;
        public static CaptureMode CaptureMode = CaptureMode.GDI;
        public static bool UseAutoResize = false;
        public static System.Drawing.Drawing2D.InterpolationMode ResizeInterpolationWhenAutoResize = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        public static System.Drawing.Drawing2D.InterpolationMode ResizeInterpolationWhenNoResize = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        /// <summary>
        /// Copied from ResizeInterpolationWhenNoResize once at type initialization, so later
        /// changes to that field are not seen here.
        /// </summary>
        public static System.Drawing.Drawing2D.InterpolationMode ResizeInterpolation = ResizeInterpolationWhenNoResize;
        public static int ConnectNoticeInterval = 2000;
        public static bool ClientRequestFullUpdateAfterError = true;
        public static int ReceiveBufferSize = 25 * 1024 * 1024;
        /// <summary>
        /// Each CompressedUpdateSet allocates two byte arrays of this size, one for each quality.
        /// </summary>
        public static int MemoryForCompressedImageSet = 20 * 1024 * 1024;

        /// <summary>
        /// Argument order is destination, source, byte count, matching the stack order InitMemCpy
        /// loads for cpblk.
        /// </summary>
        public unsafe delegate void delegateMemCpy(void* des, void* src, int bytes);
        public static delegateMemCpy MemCpy;

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int memcpy(void* b1, void* b2, int count);

        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int memcmp(void* b1, void* b2, int count);

        /// <summary>
        /// Runs once before the first use of Common, so MemCpy is ready for any caller.
        /// </summary>
        static Common()
        {
            InitMemCpy();
        }

        public static double Parity
        {
            get
            {
                return mParity;
            }

            set
            {
                // The limit shrinks as MaxPacketsPerEncoding grows: 128 gives (256-128)/256 = 0.5,
                // and 4 gives 252/256 = 0.984375. Values above it are cut to it, and negative
                // values become 0.
                double max = (256 - MaxPacketsPerEncoding) / 256d;
                if (value > max) value = max;
                if (value < 0) value = 0;
                mParity = value;
            }
        }

        public static short MaxPacketsPerEncoding
        {
            get
            {
                return mMaxPacketsPerEncoding;
            }

            set
            {
                if (value > 128) value = 128;
                if (value < 4) value = 4;
                mMaxPacketsPerEncoding = value;
                // Re-assigning Parity to itself re-runs its setter, so a Parity that was valid
                // under the old maximum is cut to the new limit.
                Parity = Parity;
            }
        }

        public enum Properties : int
        {
            BlockSize = 0,
            QualityLow = 1,
            QualityHigh = 2,
            KiloBitsPerSecond = 3,
            MaxFPS = 4,
            UpdateAllInterval = 5,
            PacketSize = 6,
            Randomized = 7,
            Parity = 8,
            Sender = 9,
            CaptureMode = 10,
            AutoResize = 11,
            InterpolationAutoResize = 12,
            InterpolationManualResize = 13,
            FullUpdateOnError = 14,
            HighQualityDelay = 15,
            QualityVideo = 16,
            TimeToVideoMode = 17,
            TimeToFallFromVideoMode = 18,
            CaptureDevice = 19,
            MulticastLoopback = 20,
            MulticastTTL = 21
        }

        /// <summary>
        /// Returns false and leaves aValue unchanged when the key is absent; only a found key
        /// overwrites aValue.
        /// </summary>
        public static bool ReadProperty(Dictionary<short, string> aProperties, short aProperty, ref string aValue)
        {
            if (aProperties.ContainsKey(aProperty) == false)
                return false;
            aValue = aProperties[aProperty];
            return true;
        }

        public static UdpClient GetUdpClient(string aIp, bool aReceive, bool aMulticast, bool bControl)
        {
            int port;
            // bControl selects ControlPort, otherwise the data Port is used.
            if (bControl) port = ControlPort;
            else port = Port;
            return GetUdpClient(aIp, port, aReceive, aMulticast);
        }

        public static UdpClient GetUdpClient(string aIp, int aPort, bool aReceive, bool aMulticast)
        {
            UdpClient vCl;
            if (aReceive)
            {
                vCl = new UdpClient();
                // Both settings are applied before Bind so several sockets can bind the same port.
                vCl.ExclusiveAddressUse = false;
                vCl.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                vCl.Client.Bind(new IPEndPoint(IPAddress.Any, aPort));
            }
            else
                vCl = new UdpClient(0);//the number 0 is used to let OS to decide
            // Every socket, sending or receiving, gets the no-fragment flag, blocking mode, a
            // one-second send timeout and the shared buffer sizes.
            vCl.DontFragment = true;
            vCl.Client.Blocking = true;
            vCl.Client.SendTimeout = 1000;
            if (aMulticast)
                vCl.MulticastLoopback = Common.MulticastLoopback;
            vCl.Client.ReceiveBufferSize = SocketReceiveBufferSize;
            vCl.Client.SendBufferSize = SocketSendBufferSize;
            if (aMulticast)
                vCl.JoinMulticastGroup(IPAddress.Parse(aIp), TTL);
            return vCl;
        }

        /// <summary>
        /// Equality and hashing use only Ip, so two Connections with the same address count as one
        /// in sets and dictionaries whatever their sockets.
        /// </summary>
        public class Connection : IDisposable
        {
            public String Ip;
            public UdpClient Client;

            public Connection(String aIp, UdpClient aClient)
            {
                this.Ip = aIp;
                this.Client = aClient;
            }
            public void Dispose()
            {
                // Client is set to null after closing, so a second Dispose finds null and does
                // nothing.
                if (this.Client != null) this.Client.Close();
                this.Client = null;
            }
            public override bool Equals(object obj)
            {
                return ((Connection)obj).Ip.Equals(this.Ip);
            }
            public override int GetHashCode()
            {
                return Ip.GetHashCode();
            }
            public override string ToString()
            {
                return Ip.ToString();
            }
        }

        /// <summary>
        /// Performance Investigation
        /// </summary>
        public class PerfMonitor
        {
            private Stopwatch watch;

            public PerfMonitor()
            {
                watch = new Stopwatch();
            }

            public void Start()
            {
                watch.Reset();
                watch.Start();
            }

            /// <summary>
            /// Reports time since the last Start without stopping the watch, so repeated calls give
            /// cumulative checkpoints within one block.
            /// </summary>
            public void Elapsed(string aBlockName)
            {
                Trace.WriteLine(aBlockName + @":" + watch.ElapsedMilliseconds.ToString() + @"ms");
            }
        }

        /// <summary>
        /// Builds, at run time, a method whose body is a single cpblk copying the given number of
        /// bytes from source to destination; the null check makes later calls return without
        /// rebuilding.
        /// </summary>
        public static unsafe void InitMemCpy()
        {
            if (MemCpy != null)
                return;
            // The DynamicMethod is associated with Common and takes two void pointers and an int,
            // matching delegateMemCpy so CreateDelegate can bind it.
            DynamicMethod dm = new DynamicMethod("MyMemCpy", typeof(void), new Type[] { typeof(void*), typeof(void*), typeof(int) }, typeof(Common));
            ILGenerator il = dm.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Cpblk);
            il.Emit(OpCodes.Ret);
            MemCpy = (delegateMemCpy)dm.CreateDelegate(typeof(delegateMemCpy));
        }
    }
}
