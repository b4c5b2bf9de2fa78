/*
 * Encodes a cursor position as 9 bytes, tag byte 6 followed by X and Y as Int32 values, and
 * decodes it after checking the tag and the length.
 */
namespace ScreenTransfer.Packets
{
    public class CursorPosition
    {
        public CursorPosition()
        {
        }
        public static byte[] Encode(int aX,int aY)
        {
            byte[] ret = new byte[1 + 4 + 4];
            int off = 0;

            ret[off++] = 6;
            DataBlock.WriteInt32(ret, ref off, aX);
            DataBlock.WriteInt32(ret, ref off, aY);

            return ret;
        }

        public static int Decode(byte[] aData,int aOffset,int aCount,
            out int aX,out int aY)
        {
            if (aCount < 1)
            {
                throw new System.IO.InvalidDataException();
            }
            if (aData[aOffset] != 6)
            {
                throw new System.IO.InvalidDataException();
            }
            if (aCount < 9)
            {
                throw new System.IO.InvalidDataException();
            }
            int i = aOffset + 1;
            aX = DataBlock.ReadInt32(aData, ref i);
            aY = DataBlock.ReadInt32(aData, ref i);
           // The packet size is fixed, so the count consumed is always 9.
           return 9;
        }
    }
}
