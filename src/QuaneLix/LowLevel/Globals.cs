using System;
using System.Text;

namespace QuaneLix.LowLevel
{
    /// <summary>
    /// Writers shared by the AMF0 parameter classes.
    /// </summary>
    internal static class Globals
    {
        /// <summary>
        /// Writes an AMF0 short string: a 2-byte big-endian byte count, then the UTF-8 bytes. No
        /// type marker is written, so this serves labels as well as string values.
        /// </summary>
        internal static void __LowLevel_AddString(WrappedByteArray wrappedBuffer, string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);
            wrappedBuffer.AddUInt32((uint)bytes.Length, WrappedByteArray.kSizeOf_UInt16, true);
            wrappedBuffer.AddBuffer(bytes);
        }

        /// <summary>
        /// Appends text to a dump; null appends nothing.
        /// </summary>
        internal static void __SafeAddString(StringBuilder sb, string str)
        {
            sb.Append(str);
        }
    }
}
