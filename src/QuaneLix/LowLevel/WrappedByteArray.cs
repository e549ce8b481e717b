using System;

namespace QuaneLix.LowLevel
{
    /// <summary>
    /// Growable byte buffer. Data is the whole array; only its first UsedLength bytes are in use.
    /// Bytes are added at the end, and the parser drops the bytes it has read from the front.
    /// Every read checks the used length, so a short payload throws rather than returning stale
    /// bytes.
    /// </summary>
    public class WrappedByteArray : IDisposable
    {
        public const int kSizeOf_UInt16 = 2;
        public const int kSizeOf_UInt32 = 4;

        private byte[] m_buffer;
        private int m_iUsedLength;

        #region Constructors

        public WrappedByteArray() : this(256)
        {
        }

        public WrappedByteArray(int iCapacity)
        {
            m_buffer = new byte[iCapacity];
            m_iUsedLength = 0;
        }

        /// <summary>
        /// Wraps the caller's array without copying it; all of its bytes count as used.
        /// </summary>
        public WrappedByteArray(byte[] wrap)
        {
            m_buffer = wrap;
            m_iUsedLength = wrap.Length;
        }

        #endregion

        #region Properties

        public byte[] Data { get { return m_buffer; } }
        public int UsedLength { get { return m_iUsedLength; } }

        public int GetUsedLength()
        {
            return m_iUsedLength;
        }

        #endregion

        #region Adding

        public void AddByte(byte b)
        {
            _reserve(1);
            m_buffer[m_iUsedLength++] = b;
        }

        /// <summary>
        /// Writes the low iSize bytes (2, 3 or 4) of the value; bBigEndian puts the most
        /// significant byte first.
        /// </summary>
        public void AddUInt32(uint uiValue, int iSize, bool bBigEndian)
        {
            _reserve(iSize);
            Module1._writeUInt32(uiValue, m_buffer, m_iUsedLength, iSize, bBigEndian);
            m_iUsedLength += iSize;
        }

        public void AddBuffer(byte[] buffer)
        {
            AddBuffer(buffer, 0, buffer.Length);
        }

        public void AddBuffer(byte[] buffer, int iOffset, int iCount)
        {
            _reserve(iCount);
            Buffer.BlockCopy(buffer, iOffset, m_buffer, m_iUsedLength, iCount);
            m_iUsedLength += iCount;
        }

        public void AddBuffer(WrappedByteArray byteArray, int iStart, int iCount)
        {
            AddBuffer(byteArray.m_buffer, iStart, iCount);
        }

        private void _reserve(int iMore)
        {
            // Doubling keeps a run of small appends from copying the array every time.
            int iNeeded = m_iUsedLength + iMore;
            if (iNeeded > m_buffer.Length)
            {
                Array.Resize(ref m_buffer, Math.Max(iNeeded, m_buffer.Length * 2));
            }
        }

        #endregion

        #region Reading

        /// <summary>
        /// Returns a copy of exactly the used bytes; bReset then empties this buffer.
        /// </summary>
        public byte[] GetTightBuffer(bool bReset)
        {
            byte[] tight = new byte[m_iUsedLength];
            GrabBuffer(tight, bReset);
            return tight;
        }

        /// <summary>
        /// Copies the used bytes into dest, as many as fit; bReset then empties this buffer.
        /// </summary>
        public void GrabBuffer(byte[] dest, bool bReset)
        {
            Buffer.BlockCopy(m_buffer, 0, dest, 0, Math.Min(dest.Length, m_iUsedLength));
            if (bReset)
            {
                m_iUsedLength = 0;
            }
        }

        public uint GetUInt32At(int iOffset, int iSize, bool bBigEndian)
        {
            _checkRange(iOffset, iSize);
            return Utility._readUInt32(m_buffer, iOffset, iSize, bBigEndian);
        }

        public byte GetByteAt(int iOffset)
        {
            _checkRange(iOffset, 1);
            return m_buffer[iOffset];
        }

        public void GetBytesAt(byte[] dest, uint uiOffset, uint uiCount)
        {
            _checkRange((int)uiOffset, (int)uiCount);
            Buffer.BlockCopy(m_buffer, (int)uiOffset, dest, 0, (int)uiCount);
        }

        private void _checkRange(int iOffset, int iCount)
        {
            if (iOffset < 0 || iCount < 0 || iOffset + iCount > m_iUsedLength)
            {
                throw new ArgumentOutOfRangeException("iOffset", String.Format("{0} bytes at offset {1} lie past the {2} bytes in use.", iCount, iOffset, m_iUsedLength));
            }
        }

        /// <summary>
        /// Drops the first iCount used bytes; the rest move to the front.
        /// </summary>
        public void DiscardFront(int iCount)
        {
            Buffer.BlockCopy(m_buffer, iCount, m_buffer, 0, m_iUsedLength - iCount);
            m_iUsedLength -= iCount;
        }

        #endregion

        public void Dispose()
        {
            m_buffer = null;
            m_iUsedLength = 0;
        }
    }
}
