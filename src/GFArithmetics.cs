/*
 * Does finite-field arithmetic with shared log and antilog tables in unmanaged memory, for word
 * sizes 4, 8 or 16 bits. InitTables and FreeTables count references under a lock: the first
 * InitTables builds the tables and the FreeTables that brings the count down from 1 releases them.
 * Multiply, Divide and Pow read the tables without locking and need InitTables to have run first.
 * Later InitTables calls keep the tables built for the first word size, whatever w they pass.
 */
using System;
using System.Runtime.InteropServices;

namespace ScreenTransfer
{
    public unsafe class GFArithmetics
    {
        public static int x_to_w; //power(2, SingleWordSize)
        static int mTableRefCount = 0;
        static int kGF_Generator_4 = 23;
        static int kGF_Generator_8 = 435;
        static int kGF_Generator_16 = 210013;
        public static ushort* GFlog = null;
        public static ushort* GFilog = null;
        private static object mLockObj = new object();
        public static void InitTables(int w)
        {
            lock (mLockObj)
            {
                mTableRefCount++;
                // Only the call that raises the count to 1 builds tables; every other call just
                // counts.
                if (GFlog != null || mTableRefCount != 1)
                    return;
                x_to_w = 1 << w; // calculates pow(2,w)
                int gen, i;
                switch (w)
                {
                    // The generator digits are read as octal: "0023" gives 19, binary 10011, so
                    // for w = 4 a value reaching 16 is XORed with 19 and becomes 3.
                    case 4: gen = Convert.ToInt32("00" + kGF_Generator_4, 8); break;
                    case 8: gen = Convert.ToInt32("00" + kGF_Generator_8, 8); break;
                    case 16: gen = Convert.ToInt32("00" + kGF_Generator_16, 8); break;
                    default:
                        // The count is undone before throwing, so a bad word size leaves the
                        // reference count and the tables unchanged.
                        mTableRefCount--;
                        throw new ArgumentOutOfRangeException("KGF_Word_Size");
                }
                // x_to_w << 1 bytes hold x_to_w ushort entries; for w = 16 that is 65536 entries,
                // 128 KB per table.
                GFlog = (ushort*)Marshal.AllocHGlobal(x_to_w << 1);
                GFilog = (ushort*)Marshal.AllocHGlobal(x_to_w << 1);
                int b = 1;
                // Walks successive powers of 2 in the field: GFlog maps each nonzero value to its
                // exponent and GFilog maps back, for exponents 0 to x_to_w - 2. GFlog[0] is never
                // filled, so zero is handled before any lookup.
                for (i = 0; i < x_to_w - 1; i++)
                {
                    GFlog[b] = (ushort)i;
                    GFilog[i] = (ushort)b;
                    b <<= 1;
                    // When the shift sets bit w, XOR with the generator reduces b back below
                    // x_to_w.
                    if ((b & x_to_w) != 0)
                        b ^= gen;
                }
            }
        }
        public static void FreeTables()
        {
            lock (mLockObj)
            {
                // Tables are freed only while this is the last reference; the count drops on every
                // call.
                if (mTableRefCount == 1)
                {
                    Marshal.FreeHGlobal((IntPtr)GFlog);
                    Marshal.FreeHGlobal((IntPtr)GFilog);
                    GFlog = null;
                    GFilog = null;
                }
                mTableRefCount--;
            }
        }
        public static ushort Multiply(ushort a, ushort b)
        {
            if (a == 0 || b == 0)
                return 0;
            /* log[a*b] = log[a] + log[b] mod N */
            int value = GFlog[a] + GFlog[b];
            // Each log is at most x_to_w - 2, so one subtraction brings the sum into 0..x_to_w -
            // 2; for w = 4, logs 10 and 12 give 22, reduced to 7.
            if (value >= ((x_to_w - 1)))
            {
                value -= ((x_to_w - 1));
            }
            return GFilog[value];
        }
        public static ushort Divide(ushort a, ushort b)
        {
            if (a == 0 || b == 0)
                return 0;
            // The difference lies in -(x_to_w - 2)..x_to_w - 2, so one addition of x_to_w - 1
            // makes it a valid index. A zero divisor returns 0 rather than throwing.
            int value = GFlog[a] - GFlog[b];
            if (value < 0)
                value += (x_to_w - 1);
            return GFilog[value];
        }

        public static ushort Pow(ushort a, ushort p)
        {
            if (p == 0)
                return 1;
            // Multiplies a by itself p - 1 more times, so the cost grows with p; Pow(a, 0) is 1
            // even for a = 0.
            ushort result = a;
            for (int i = 1; i < p; i++)
            {
                result = Multiply(result, a);
            }
            return result;
        }
    }
}
