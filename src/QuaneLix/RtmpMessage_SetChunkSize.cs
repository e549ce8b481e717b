/*
 * Builds and reads the protocol control message that announces a new chunk size. Its payload is a
 * single 4-byte unsigned value. ToBuffer writes that value at offset 0, and ReadParameters reads
 * it back from offset 0 with the same size and flag, so the two mirror each other. Build creates
 * an outgoing message stamped with the connection's current timestamp.
 */
using System;


using System.Net.Sockets;

using QuaneLix.LowLevel;

namespace QuaneLix
{
    public class RtmpMessage_SetChunkSize : RtmpMessage
    {
        /// <summary>
        /// Payload length in bytes: one UInt32 and nothing else.
        /// </summary>
        internal static uint ExpectedPayloadSize = 4;

        uint m_uiValue;

        /**********************************************************************************************
         * Constructors
         * *******************************************************************************************/
        public RtmpMessage_SetChunkSize(uint uiAmfStreamId, uint uiTimestamp, uint uiMsgTarget)
            : base(uiAmfStreamId, uiTimestamp, uiMsgTarget)
        {
            m_uiValue = 0;
        }//constructor

        public uint Value { get { return m_uiValue; } set { m_uiValue = value; } }

        public override bool IsSetChunkSize { get { return true; } }

        public override RtmpMessage.eMsgType MsgType { get { return RtmpMessage.eMsgType.SetChunkSize; } }

        public override byte[] ToBuffer(uint uiChunkSize)
        {
            // For a value of 4096, the 4-byte payload holds just that number, written by Module1
            // with the same flag that ReadParameters uses.
            Byte[] bufferPayload = new Byte[ExpectedPayloadSize];

            Module1._writeUInt32(m_uiValue, bufferPayload, 0, WrappedByteArray.kSizeOf_UInt32, true);

            return _combineMessageHeaderAndPayload(
                bufferPayload,
                (uint)bufferPayload.Length,
                uiChunkSize);
        }//ToBuffer

        public override String ToString(RtmpMessage.eToStringFormat format)
        {
            return String.Format("RtmpMessage,SetChunkSize AmfStreamId={0}, Time={1}, MsgTarget={2}, ChunkSize={3}",
                m_uiAmfStreamId, m_uiTimestamp, m_uiMsgTarget, m_uiValue);
        }//ToString

        /// <summary>
        /// Assumes the buffer holds at least 4 bytes. Any bytes after offset 3 are not read.
        /// </summary>
        internal void ReadParameters(WrappedByteArray buffer)
        {
            m_uiValue = buffer.GetUInt32At(0, WrappedByteArray.kSizeOf_UInt32, true);
        }//ReadParameters


        /* ***************************************************************************
         * Convenience methods for building a message.
         */
        internal static RtmpMessage_SetChunkSize Build(RtmpConnection conn, uint uiValue)
        {
            // Like the other protocol control messages, it goes on AMF stream id 2.
            RtmpMessage_SetChunkSize msg = new RtmpMessage_SetChunkSize(
                2,
                conn.Timestamp,
                0);

            // Assigned directly after construction because the constructor always starts the value
            // at 0.
            msg.m_uiValue = uiValue;

            return msg;
        }

    }//RtmpMessage_SetChunkSize
}
