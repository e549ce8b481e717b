/*
 * Carries a single 32-bit value as a four-byte payload, which ToBuffer writes and ReadParameters
 * reads back from offset 0 with the same byte-order flag. Build creates one on AMF stream id 2,
 * stamped with the connection's current timestamp.
 */
using QuaneLix.LowLevel;
using System;

namespace QuaneLix
{
    public class RtmpMessage_DataAck : RtmpMessage
    {
        /// <summary>
        /// Payload length in bytes; ToBuffer allocates exactly this many to hold the value.
        /// </summary>
        internal static uint    ExpectedPayloadSize = 4;

        private UInt32          m_uiValue;

        public RtmpMessage_DataAck(uint uiAmfStreamId, uint uiTimestamp, uint uiMsgTarget) :
            base(uiAmfStreamId, uiTimestamp, uiMsgTarget)        
        {
            m_uiValue = 0;
        }

        //////////////////////////////////////////////////////////////////
        #region Properties
        public UInt32 Value
        {
            get { return m_uiValue; }
            set { m_uiValue = value; }
        }
        public override bool IsDataAck { get { return true; } }
        public override eMsgType MsgType { get { return eMsgType.DataAck; } }

        #endregion

        //////////////////////////////////////////////////////////////////
        #region Methods
        public override byte[] ToBuffer(uint uiChunkSize)
        {
            Byte[] ret = new Byte[ExpectedPayloadSize];

            Module1._writeUInt32(m_uiValue, ret, 0, WrappedByteArray.kSizeOf_UInt32, true);
            return _combineMessageHeaderAndPayload(ret, (uint)ret.Length, uiChunkSize);
        }

        public override String ToString(eToStringFormat format)
        {
            return String.Format("RtmpMessage,DataAck AmfStreamId={0}, Time={1}, MsgTarget={2}, Value={3}",
                        m_uiAmfStreamId, m_uiTimestamp, m_uiMsgTarget, m_uiValue);
        }

        internal void ReadParameters(WrappedByteArray buffer)
        {
            // Reads only the first four bytes; anything after them is ignored.
            m_uiValue = buffer.GetUInt32At(0, WrappedByteArray.kSizeOf_UInt32, true);
        }

        internal static RtmpMessage_DataAck Build(RtmpConnection conn, uint uiValue)
        {
            // conn supplies only the timestamp; the target is 0.
            RtmpMessage_DataAck msg = new RtmpMessage_DataAck(2, conn.Timestamp, 0);

            msg.m_uiValue = uiValue;

            return msg;
        }
        #endregion
    }
}
