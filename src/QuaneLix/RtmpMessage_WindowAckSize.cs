/*
 * Builds and reads the window acknowledgement size message, whose payload is one 4-byte unsigned
 * value at offset 0. ToBuffer writes it and ReadParameters reads it with matching size and flag.
 * Build prepares an outgoing message on AMF stream id 2 with timestamp 0, and turns off the
 * smallest-header option so that a fuller header is used.
 */
using System;


using System.Net.Sockets;

using QuaneLix.LowLevel;

namespace QuaneLix
{
    public class RtmpMessage_WindowAckSize : RtmpMessage
    {
        /// <summary>
        /// Payload length in bytes. ToBuffer passes it directly as the length to the combiner.
        /// </summary>
        internal static uint ExpectedPayloadSize = 4;

        uint m_uiValue;

        /**********************************************************************************************
         * Constructors
         * *******************************************************************************************/
        public RtmpMessage_WindowAckSize(uint uiAmfStreamId, uint uiTimestamp, uint uiMsgTarget)
            : base(uiAmfStreamId, uiTimestamp, uiMsgTarget)
        {
            m_uiValue = 0;
        }//constructor

        public uint Value { get { return m_uiValue; } set { m_uiValue = value; } }

        public override bool IsWindowAckSize { get { return true; } }

        public override RtmpMessage.eMsgType MsgType { get { return RtmpMessage.eMsgType.WindowAckSize; } }

        public override byte[] ToBuffer(uint uiChunkSize)
        {
            Byte[] bufferPayload = new Byte[ExpectedPayloadSize];

            Module1._writeUInt32(m_uiValue, bufferPayload, 0, WrappedByteArray.kSizeOf_UInt32, true);

            return _combineMessageHeaderAndPayload(
                bufferPayload,
                ExpectedPayloadSize,
                uiChunkSize);
        }//ToBuffer

        public override String ToString(RtmpMessage.eToStringFormat format)
        {
            return String.Format("RtmpMessage,WindowAckSize AmfStreamId={0}, Time={1}, MsgTarget={2}, Value={3}",
                m_uiAmfStreamId, m_uiTimestamp, m_uiMsgTarget, m_uiValue);
        }//ToString

        internal void ReadParameters(WrappedByteArray buffer)
        {
            // Requires at least 4 bytes in the buffer. Only the first four are read.
            m_uiValue = buffer.GetUInt32At(0, WrappedByteArray.kSizeOf_UInt32, true);
        }//ReadParameters

        internal static RtmpMessage_WindowAckSize Build(RtmpConnection conn, uint uiValue)
        {
            // Unlike the chunk-size builder, the timestamp is fixed at 0 rather than taken from
            // conn.
            RtmpMessage_WindowAckSize msgOut = new RtmpMessage_WindowAckSize(2, 0, 0);
            // The base class's m_bUseSmallestPossibleHeader is set to false here.
            msgOut.m_bUseSmallestPossibleHeader = false;

            msgOut.m_uiValue = uiValue;

            return msgOut;

        }//Build

    }//RtmpMessage_WindowAckSize
}
