using System;
using System.IO;

namespace QuaneLix.LowLevel
{
    /// <summary>
    /// A file read at any position and, when opened for writing, appended to at its end. One
    /// FileStream serves both, so bytes just appended can be read back at once. Reads of single
    /// values throw EndOfStreamException past the end; GetBytes returns how many bytes it read.
    /// </summary>
    public class ForwardFileBuffer : IDisposable
    {
        private FileStream m_stream;

        /// <param name="bShareWrite">Lets another program keep writing the file while it is read,
        /// as with a capture still being recorded.</param>
        /// <param name="bWrite">Opens the file for appending as well, creating it when missing.</param>
        public ForwardFileBuffer(string strFilepath, bool bShareWrite, bool bWrite)
        {
            m_stream = new FileStream(strFilepath,
                bWrite ? FileMode.OpenOrCreate : FileMode.Open,
                bWrite ? FileAccess.ReadWrite : FileAccess.Read,
                bShareWrite ? FileShare.ReadWrite : FileShare.Read,
                0x10000);
        }

        public long GetLength()
        {
            return m_stream.Length;
        }

        #region Reading

        public int GetBytes(byte[] dest, long lPos, int iCount)
        {
            m_stream.Position = lPos;

            int iRead = 0;
            while (iRead < iCount)
            {
                int iLen = m_stream.Read(dest, iRead, iCount - iRead);
                if (iLen == 0)
                    break;
                iRead += iLen;
            }
            return iRead;
        }

        /// <summary>
        /// Adds what it reads to dest, after emptying dest when bReset is set, and returns the
        /// count read.
        /// </summary>
        public int GetBytes(WrappedByteArray dest, long lPos, int iCount, bool bReset)
        {
            if (bReset)
            {
                dest.DiscardFront(dest.GetUsedLength());
            }

            byte[] buffer = new byte[iCount];
            int iRead = GetBytes(buffer, lPos, iCount);
            dest.AddBuffer(buffer, 0, iRead);
            return iRead;
        }

        private byte[] _readExactly(long lPos, int iCount)
        {
            byte[] buffer = new byte[iCount];
            if (GetBytes(buffer, lPos, iCount) != iCount)
            {
                throw new EndOfStreamException(String.Format("{0} bytes at {1} lie past the end of the file.", iCount, lPos));
            }
            return buffer;
        }

        public byte ByteAt(long lPos)
        {
            return _readExactly(lPos, 1)[0];
        }

        public int ReadInt32(long lPos, bool bBigEndian)
        {
            return (int)Utility._readUInt32(_readExactly(lPos, 4), 0, 4, bBigEndian);
        }

        public bool IsASCIIStringAt(long lPos, string strText)
        {
            if (lPos + strText.Length > GetLength())
                return false;

            byte[] buffer = _readExactly(lPos, strText.Length);
            for (int i = 0; i < strText.Length; i++)
            {
                if (buffer[i] != strText[i])
                    return false;
            }
            return true;
        }

        #endregion

        #region Writing

        public void Append(byte[] buffer, int iCount)
        {
            m_stream.Seek(0, SeekOrigin.End);
            m_stream.Write(buffer, 0, iCount);
        }

        /// <summary>
        /// Writes over bytes already in the file, leaving its length as it is when they fit.
        /// </summary>
        public void WriteAt(long lPos, byte[] buffer)
        {
            m_stream.Position = lPos;
            m_stream.Write(buffer, 0, buffer.Length);
        }

        public void Truncate()
        {
            m_stream.SetLength(0);
        }

        #endregion

        public void Close()
        {
            if (m_stream != null)
            {
                m_stream.Close();
                m_stream = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
