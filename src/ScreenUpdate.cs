/*
 * Decodes a screen change set from a byte buffer and paints it onto a full-screen bitmap.
 * DecompressChangeSet reads a fixed header, unpacks the change map of block flags through
 * MakeChangeMap, decodes one or more encoded image strips, and joins them side by side into a
 * single RawBitmap. DrawChanges then walks the change map row by row. It copies runs of
 * consecutive blocks from that joined bitmap into the changed block positions of the destination,
 * scaling from the source block size to the draw block size. The joined bitmap holds only the
 * changed blocks, in row-major map order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Microsoft.DirectX.Direct3D;


namespace ScreenTransfer {
    public class ScreenUpdate {

        /// <summary>
        /// Reads a change map at index: a 2-byte count of map bytes, a 2-byte stride, then that
        /// many bytes, each expanded into eight 0/1 entries, least significant bit first. For
        /// example, a map byte 0x05 yields 1,0,1,0,0,0,0,0. bytesRead tells the caller how far to
        /// advance past the map.
        /// </summary>
        private static void MakeChangeMap(byte[] changeMap, int index, int length, out int[] changes, out int stride, out int bytesRead) {
            if (index < 0 || index > changeMap.Length - 4) {
                throw new InvalidDataException("");
            }
            int strideLength = BitConverter.ToInt16(changeMap, index);
            stride = BitConverter.ToInt16(changeMap, index + 2);
            // ToInt16 is signed, so a negative count is rejected here, and the upper bound keeps
            // every map byte inside the array.
            if (strideLength < 0 || strideLength > changeMap.Length - index - 4) {
                throw new InvalidDataException("");
            }
            changes = new int[strideLength * 8];

            // pack the bits in the stride to form a map
            int[] powers = new int[8];
            for (int i = 0; i < 8; ++i) {
                powers[i] = (int)Math.Pow(2d, i);
            }
            for (int s = 0; s < strideLength; s++) {
                int power;
                byte bit = changeMap[index + s + 4];
                for (int i = 0; i < 8; i++) {
                    power = powers[i];
                    // Masking and then dividing by the same power gives exactly 0 or 1 for that
                    // bit.
                    int r = (bit & power) / power;
                    changes[(s * 8) + i] = r;
                }
            }
            bytesRead = strideLength + 4;
        }

        /// <summary>
        /// Decompress a ChangeSet
        /// </summary>
        /// <param name="loadFrom">byte array to load new data from.</param>
        /// <param name="index">Current index to load from.</param>
        /// <param name="length">Current length of the screen update.</param>
        /// <param name="rawDecompressedBitmap">Uncompressed changes to screen.</param>
        /// <param name="drawBlockSize">Size of blocks drawn to the screen.</param>
        /// <param name="compressedBlockSize">Size of blocks on the source screen.</param>
        /// <param name="changeMap">Matrix of blocks changed.</param>
        /// <param name="changeStride">Size of change matrix.</param>
        public static void DecompressChangeSet(byte[] loadFrom, int index, int length, out RawBitmap rawDecompressedBitmap, out int drawBlockSize, out int compressedBlockSize, out int[] changeMap, out int changeStride) {
            // An empty update yields null and zero outputs instead of an error, so callers must
            // expect a null bitmap and change map.
            if (length == 0) {
                rawDecompressedBitmap = null;
                drawBlockSize = 0;
                compressedBlockSize = 0;
                changeMap = null;
                changeStride = 0;
                return;
            }

            int init_index = index;
            if (length < 10) {
                throw new InvalidDataException("");
            }
            if (init_index < 0 || init_index > loadFrom.Length - 10) {
                throw new InvalidDataException("");
            }
            // Header layout is a 4-byte total count, then a 2-byte draw block size, a 2-byte
            // source block size and a 2-byte strip count: 10 bytes in all, as checked above.
            int count = BitConverter.ToInt32(loadFrom, init_index);
            if (length < count) {
                throw new InvalidDataException("");
            }
            drawBlockSize = BitConverter.ToInt16(loadFrom, init_index + 4);
            compressedBlockSize = BitConverter.ToInt16(loadFrom, init_index + 6);
            int drawBitMaps = BitConverter.ToInt16(loadFrom, init_index + 8);
            if (drawBitMaps <= 0) {
                throw new InvalidDataException("");
            }

            //Array broken out into bitmaps
            int ReadCount = 0;
            index = init_index + 10;
            MakeChangeMap(loadFrom, index, length, out changeMap, out changeStride, out ReadCount);

            index += ReadCount;
            List<Bitmap> bitMaps = new List<Bitmap>();

            // Each strip is a 4-byte length followed by that many bytes of encoded image data;
            // every length is checked against the remaining buffer before a stream is made over
            // it.
            for (int i = 0; i < drawBitMaps; i++) {
                if (index > loadFrom.Length - 4) {
                    // Strips already decoded are disposed before throwing, so a malformed buffer
                    // does not leave images undisposed.
                    bitMaps.ForEach(b => b.Dispose());
                    throw new InvalidDataException("");
                }
                int arrayLength = BitConverter.ToInt32(loadFrom, index);
                index += 4;
                if (arrayLength < 0 || arrayLength > loadFrom.Length - index) {
                    bitMaps.ForEach(b => b.Dispose());
                    throw new InvalidDataException("");
                }
                MemoryStream bitMapData = new MemoryStream(loadFrom, index, arrayLength);
                try {
                    bitMaps.Add((Bitmap)Bitmap.FromStream(bitMapData, false, false));
                } catch (Exception e) {
                    Logging.LogError("Failed to decompress a change to the screen. The bitmap data is invalid.", "Exception Message: " + e.ToString());
                    // Rethrows after logging, so a bad strip aborts the whole change set; the strips
                    // decoded before it are released.
                    bitMaps.ForEach(b => b.Dispose());
                    throw;
                }
                index += arrayLength;
            }
            // A single strip is wrapped directly and is not disposed here.
            if (drawBitMaps == 1) {
                rawDecompressedBitmap = new RawBitmap(bitMaps[0]);
                return;
            }

            // Strips are joined left to right: the result is as wide as their widths summed and as
            // tall as the first strip. With widths 64 and 32, the result is 96 wide and the second
            // strip is placed at X 64.
            int width = 0;
            for (int i = 0; i < drawBitMaps; i++) {
                width += bitMaps[i].Width;
            }

            Rectangle source = new Rectangle(0, 0, 0, bitMaps[0].Height);
            rawDecompressedBitmap = new RawBitmap(width, bitMaps[0].Height, PixelFormat.Format32bppRgb);
            for (int i = 0; i < drawBitMaps; i++) {
                source.Width = bitMaps[i].Width;
                BitmapTools.CopyAndResizeBitmap(bitMaps[i], rawDecompressedBitmap, source);
                source.X += source.Width;
                bitMaps[i].Dispose();
            }
        }

        /// <summary>
        /// Draw changes to the screen.
        /// </summary>
        /// <param name="source">Bitmap with changed data.</param>
        /// <param name="destination">Target bitmap to draw changes to.</param>
        /// <param name="changeMap">Matrix of blocks changed.</param>
        /// <param name="blockSizeSource">Size of blocks on the source screen.</param>
        /// <param name="blockSizeDestination">Size of blocks drawn to the screen.</param>
        public static void DrawChanges(RawBitmap source, RawBitmap destination, int[] changeMap, int blockSizeSource, int blockSizeDestination) {
            if (blockSizeSource <= 0 || blockSizeDestination <= 0) {
                throw new InvalidDataException("");
            }
            // The block grid is derived from the destination size, rounding up so partial blocks
            // at the right and bottom edges count. A 1000-pixel width with 64-pixel blocks gives
            // 16 columns.
            int changeStride = (int)Math.Ceiling((double)destination.Width / blockSizeDestination);
            int changeMapHeight = (int)Math.Ceiling((double)destination.Height / blockSizeDestination);
            // Multiplying as long keeps a very large grid from overflowing and slipping past the
            // length check.
            if ((long)changeStride * (long)changeMapHeight > changeMap.Length) {
                throw new InvalidDataException("");
            }
            // sourceStride counts the changed blocks already consumed; the source holds them in
            // one row, in the order this loop meets them.
            int sourceStride = 0;
            for (int line = 0; line < changeMapHeight; line++) {
                int start = 0, count;
                while (start < changeStride) {
                    // Skips ahead to the next changed block; if none remains, start reaches
                    // changeStride, count stays 0 and the while loop ends.
                    for (; start < changeStride; start++) {
                        if (changeMap[line * changeStride + start] == 1) {
                            break;
                        }
                    }
                    count = 0;
                    for (int i = start; i < changeStride; i++) {
                        if (changeMap[(line * changeStride) + i] != 1) {
                            break;
                        }
                        count++;
                    }

                    if (count != 0) {
                        // Copies a run of count blocks from the source row to the matching columns
                        // of this grid row, between rectangles sized by the two block sizes. For a
                        // row 0,1,1,0,1, source blocks 0 and 1 go to columns 1 and 2, then source
                        // block 2 goes to column 4.
                        BitmapTools.CopyAndResizeBitmap(source, new Rectangle(sourceStride * blockSizeSource, 0, blockSizeSource * count, blockSizeSource), destination, new Rectangle(start * blockSizeDestination, line * blockSizeDestination, blockSizeDestination * count, blockSizeDestination));
                        sourceStride += count;
                        start += count;
                    }
                }
            }
        }
    }
}
