using System;
using System.IO;

namespace QuaneLix.LowLevel
{
    /// <summary>
    /// Byte helpers shared by the message and tag classes, and the MPEG audio frame rules that
    /// StreamedMP3Utils rebuilds an MP3 file with.
    /// </summary>
    internal static class Module1
    {
        #region Bytes

        /// <summary>
        /// Returns an array of lSize bytes that keeps what fits of the old one; null gives a new
        /// array.
        /// </summary>
        internal static byte[] _resizeByteArray(byte[] old, long lSize)
        {
            Array.Resize(ref old, (int)lSize);
            return old;
        }

        /// <summary>
        /// Hex dump of the first iMaxBytes bytes, e.g. "02 00 07 ..." when more follow.
        /// </summary>
        internal static string _bufferToTruncatedString(byte[] buffer, int iMaxBytes)
        {
            int iCount = Math.Min(buffer.Length, iMaxBytes);
            string str = BitConverter.ToString(buffer, 0, iCount).Replace('-', ' ');
            return (buffer.Length > iCount) ? str + " ..." : str;
        }

        /// <summary>
        /// Writes the low iSize bytes (up to 4) of the value at iOffset; bBigEndian puts the most
        /// significant byte first.
        /// </summary>
        internal static void _writeUInt32(uint uiValue, byte[] buffer, int iOffset, int iSize, bool bBigEndian)
        {
            for (int i = 0; i < iSize; i++)
            {
                int iShift = bBigEndian ? (iSize - 1 - i) * 8 : i * 8;
                buffer[iOffset + i] = (byte)(uiValue >> iShift);
            }
        }

        internal static uint _readUInt24(ForwardFileBuffer ffb, long lPos)
        {
            return (uint)((ffb.ByteAt(lPos) << 16) | (ffb.ByteAt(lPos + 1) << 8) | ffb.ByteAt(lPos + 2));
        }

        internal static uint _readUInt24(byte[] buffer, int iOffset)
        {
            return Utility._readUInt32(buffer, iOffset, 3, true);
        }

        #endregion

        #region MP3

        // Bitrates in kbit/s by bitrate index. Rows: MPEG 1 layer I, II, III, then MPEG 2 and 2.5
        // layer I, then MPEG 2 and 2.5 layers II and III.
        private static readonly int[,] s_aiBitrates =
        {
            { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 }
        };

        // MPEG 1 sample rates by index; MPEG 2 halves them and MPEG 2.5 quarters them.
        private static readonly int[] s_aiSampleRates = { 44100, 48000, 32000 };

        /// <summary>
        /// An empty ID3v2.3 tag ("ID3", version 3.0, no flags, size 0): the plainest start that
        /// players take for an MP3 file.
        /// </summary>
        internal static void _WriteMP3Header(FileStream outFile)
        {
            byte[] header = { (byte)'I', (byte)'D', (byte)'3', 3, 0, 0, 0, 0, 0, 0 };
            outFile.Write(header, 0, header.Length);
        }

        /// <summary>
        /// Returns the first position p, from lFrom on, whose next byte starts a valid frame
        /// header, or -1. The byte at p is the FLV audio header of a captured payload, or the last
        /// byte of the frame before.
        /// </summary>
        internal static long _FindNextFrame(ForwardFileBuffer ffb, long lFrom)
        {
            long lLength = ffb.GetLength();
            for (long lPos = lFrom; lPos + 4 < lLength; lPos++)
            {
                if (_CalcFrameLength(ffb, lPos + 1) != 0)
                    return lPos;
            }
            return -1;
        }

        /// <summary>
        /// The length in bytes of the frame whose 4-byte header starts at lPos, or 0 when there is
        /// no valid header there. Example: FF FB 90 64 (MPEG 1 layer III, 128 kbit/s, 44.1 kHz, no
        /// padding) gives 144 * 128000 / 44100 = 417.
        /// </summary>
        internal static int _CalcFrameLength(ForwardFileBuffer ffb, long lPos)
        {
            if (lPos < 0 || lPos + 4 > ffb.GetLength())
                return 0;

            byte b1 = ffb.ByteAt(lPos);
            byte b2 = ffb.ByteAt(lPos + 1);
            byte b3 = ffb.ByteAt(lPos + 2);

            // After 11 sync bits: version (3 = MPEG 1, 2 = MPEG 2, 0 = MPEG 2.5, 1 reserved),
            // layer (3 = I, 2 = II, 1 = III, 0 reserved), then bitrate index, sample rate index
            // (3 reserved) and the padding bit. Free format (0) and bad (15) bitrates give no
            // length.
            int iVersion = (b2 >> 3) & 0x03;
            int iLayer = (b2 >> 1) & 0x03;
            int iBitrateIndex = b3 >> 4;
            int iRateIndex = (b3 >> 2) & 0x03;
            int iPadding = (b3 >> 1) & 0x01;

            if (b1 != 0xFF || (b2 & 0xE0) != 0xE0 || iVersion == 1 || iLayer == 0 ||
                iBitrateIndex == 0 || iBitrateIndex == 15 || iRateIndex == 3)
                return 0;

            bool bMpeg1 = (iVersion == 3);
            int iTable = bMpeg1 ? (3 - iLayer) : (iLayer == 3 ? 3 : 4);
            int iBitrate = s_aiBitrates[iTable, iBitrateIndex] * 1000;
            int iSampleRate = s_aiSampleRates[iRateIndex] >> (bMpeg1 ? 0 : (iVersion == 2 ? 1 : 2));

            // Layer I counts 4-byte slots of 384 samples a frame.
            if (iLayer == 3)
                return (12 * iBitrate / iSampleRate + iPadding) * 4;

            // Layer III of MPEG 2 and 2.5 has 576 samples a frame, the other layers 1152.
            int iFactor = (iLayer == 1 && !bMpeg1) ? 72 : 144;
            return iFactor * iBitrate / iSampleRate + iPadding;
        }

        #endregion
    }
}
