using System;
using System.Net.Sockets;

namespace QuaneLix.LowLevel
{
    /// <summary>
    /// Socket and byte helpers for the connection's handshake.
    /// </summary>
    internal static class Utility
    {
        /// <summary>
        /// Drops the bytes the socket has already received and not yet handed out.
        /// </summary>
        internal static void _flushSocket(Socket socket)
        {
            byte[] buffer = new byte[4096];
            while (socket.Available > 0)
            {
                socket.Receive(buffer, Math.Min(socket.Available, buffer.Length), SocketFlags.None);
            }
        }

        /// <summary>
        /// Waits up to iTimeoutMs in all for exactly iCount bytes, stored from the start of buffer,
        /// and returns how many arrived; fewer means the time ran out or the peer closed.
        /// </summary>
        internal static int _socketReceive(Socket socket, byte[] buffer, int iTimeoutMs, int iCount)
        {
            int iRead = 0;
            int iDeadline = Environment.TickCount + iTimeoutMs;

            while (iRead < iCount)
            {
                int iLeftMs = iDeadline - Environment.TickCount;
                if (iLeftMs <= 0 || !socket.Poll(iLeftMs * 1000, SelectMode.SelectRead))
                    break;

                int iLen = socket.Receive(buffer, iRead, iCount - iRead, SocketFlags.None);
                if (iLen == 0)
                    break;
                iRead += iLen;
            }

            return iRead;
        }

        /// <summary>
        /// Reads an unsigned value of iSize bytes (up to 4); bBigEndian reads the most significant
        /// byte first.
        /// </summary>
        internal static uint _readUInt32(byte[] buffer, int iOffset, int iSize, bool bBigEndian)
        {
            uint uiValue = 0;
            for (int i = 0; i < iSize; i++)
            {
                int iIndex = bBigEndian ? i : (iSize - 1 - i);
                uiValue = (uiValue << 8) | buffer[iOffset + iIndex];
            }
            return uiValue;
        }

        /// <summary>
        /// True when a and b hold the same bytes from lFrom up to, not including, lTo.
        /// </summary>
        internal static bool _isContentMatch(byte[] a, byte[] b, long lFrom, long lTo)
        {
            for (long i = lFrom; i < lTo; i++)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }
    }
}
