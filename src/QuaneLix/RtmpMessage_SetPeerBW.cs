/*
 * Builds and reads the message that sets a peer bandwidth limit. Its 5-byte payload is a 4-byte
 * value followed by one byte for the limit type. ToBuffer and ReadParameters use the same layout,
 * so a message read and written again keeps both fields.
 */
using System;


using System.Net.Sockets;

using QuaneLix.LowLevel;

namespace QuaneLix
{
    public class RtmpMessage_SetPeerBW : RtmpMessage
    {
        internal static uint ExpectedPayloadSize = 5;

        //Fields
        public enum eLimitType
        {
            /// <summary>
            /// These numbers are written to the wire as the fifth payload byte, so changing them
            /// changes the encoding.
            /// </summary>
            HARD = 0,
            SOFT = 1,
            DYNAMIC = 2
        }//eLimitType
        eLimitType m_limitType;
        uint m_uiValue;

        /**********************************************************************************************
 * Constructors
 * *******************************************************************************************/
        public RtmpMessage_SetPeerBW(uint uiAmfStreamId, uint uiTimestamp, uint uiMsgTarget)
            : base(uiAmfStreamId, uiTimestamp, uiMsgTarget)
        {
            m_limitType = eLimitType.HARD;
            m_uiValue = 0;
        }//constructor

        public eLimitType LimitType { get { return m_limitType; } set { m_limitType = value; } }
        public uint Value { get { return m_uiValue; } set { m_uiValue = value; } }

        public override bool IsSetPeerBW { get { return true; } }

        public override RtmpMessage.eMsgType MsgType { get { return RtmpMessage.eMsgType.SetPeerBW; } }

        public override byte[] ToBuffer(uint uiChunkSize)
        {
            // Layout: bytes 0-3 hold m_uiValue, and byte 4 holds the limit type's numeric value.
            // For example, SOFT puts 1 in byte 4.
            Byte[] bufferPayload = new Byte[ExpectedPayloadSize];

            Module1._writeUInt32(m_uiValue, bufferPayload, 0, WrappedByteArray.kSizeOf_UInt32, true);
            bufferPayload[4] = (byte)m_limitType;

            return _combineMessageHeaderAndPayload(
                bufferPayload,
                ExpectedPayloadSize,
                uiChunkSize);
        }//ToBuffer

        public override String ToString(RtmpMessage.eToStringFormat format)
        {
            return String.Format("RtmpMessage,SetPeerBW AmfStreamId={0}, Time={1}, MsgTarget={2}, Value={3}, LimitType={4}",
                m_uiAmfStreamId, m_uiTimestamp, m_uiMsgTarget, m_uiValue, m_limitType);
        }//ToString

        internal void ReadParameters(WrappedByteArray buffer)
        {
            m_uiValue = buffer.GetUInt32At(0, WrappedByteArray.kSizeOf_UInt32, true);
            // The byte is cast without a range check. A value such as 7 becomes an unnamed
            // eLimitType, and ToString prints it as the number 7.
            m_limitType = (eLimitType)buffer.GetByteAt(4);
        }//ReadParameters

    }//RtmpMessage_SetPeerBW
}
