/*
 * Packs a connection notice as tag byte 7, a type byte, an Int16 byte length, the UTF-8 address
 * bytes, and Int16 screen width and height; decoding reads them back in that order.
 */
using System;
using System.Text;

namespace ScreenTransfer.Packets
{
    public class ConnectNotice
    {
        public ConnectNotice()
        {
        }

        public static byte[] Encode(ConnectNoticeType aType, string aIp, Int16 aScreenW, Int16 aScreenH)
        {
            byte[] ipBytes = null;
            Int16 ipByteLength = 0;
            if (aIp != null)
            {
                ipBytes = System.Text.Encoding.UTF8.GetBytes(aIp);
                ipByteLength = (Int16)ipBytes.Length;
            }
            // Eight fixed bytes plus the address; an address of 9 ASCII characters gives 17.
            byte[] ret = new byte[1+1+ 2+ipByteLength+2+2];

            int off = 0;
            ret[off++] = 7;
            ret[off++] = (byte)aType;

            // A null address is written as length 0 with no bytes after it.
            DataBlock.WriteInt16(ret, ref off, ipByteLength);
            if (ipBytes != null)
            {
                DataBlock.WriteBytes(ret, ref off, ipBytes, ipByteLength);
            }

            DataBlock.WriteInt16(ret, ref off, aScreenW);
            DataBlock.WriteInt16(ret, ref off, aScreenH);
            return ret;
        }

        public static int Decode(byte[] aData, int aOffset, int aCount,
            ref ConnectNoticeType aType,ref string aIp,ref Int16 aScreenW,ref Int16 aScreenH)
        {
            if (aCount < 1)
            {
                throw new System.IO.InvalidDataException();
            }
            if (aData[aOffset] != 7)
            {
                throw new System.IO.InvalidDataException();
            }
            // Eight bytes is the size with no address bytes.
            if (aCount < 8)
            {
                throw new System.IO.InvalidDataException();
            }
            int i = aOffset + 1;
            aType = (ConnectNoticeType)aData[i++];
            Int16 byteLength = DataBlock.ReadInt16(aData,ref i);
            aIp = null;
            // Length 0 decodes as null, so an empty address and a null one come back the same.
            if (byteLength != 0)
            {
                aIp = System.Text.Encoding.UTF8.GetString(DataBlock.ReadBytes(aData, ref i, byteLength));
            }
            aScreenW = DataBlock.ReadInt16(aData, ref i);
            aScreenH = DataBlock.ReadInt16(aData, ref i);
            // The bytes consumed, equal to the encoded size.
            return 8 + byteLength;
        }

    }
}
