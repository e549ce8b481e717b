/*
 * Wraps a message whose type is not decoded into its own class. It keeps the type it was built
 * with and the raw payload bytes, and writes them back out unchanged through the base class's
 * header combiner. It also exposes a list for messages recovered from the payload, which starts
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Text;


using System.Net.Sockets;

using QuaneLix.LowLevel;

namespace QuaneLix
{
    public class RtmpMessage_Raw : RtmpMessage
    {
        /// <summary>
        /// Fixed at construction. MsgType returns this value, so the header written by ToBuffer
        /// carries whatever type was read.
        /// </summary>
        RtmpMessage.eMsgType m_MsgType;
        Byte[] m_payloadBuffer;
        /// <summary>
        /// The list object is readonly and never replaced, so callers add to the list returned by
        /// RecoveredMsgList directly.
        /// </summary>
        readonly List<RtmpMessage> m_msgList = new List<RtmpMessage>();

        public RtmpMessage_Raw(uint uiAmfStreamId, uint uiTimestamp, RtmpMessage.eMsgType MsgType, uint uiMsgTarget)
            : base(uiAmfStreamId, uiTimestamp, uiMsgTarget)
        {
            m_MsgType = MsgType;
            m_payloadBuffer = null;
        }

        internal void SetPayload(WrappedByteArray byteArray)
        {
            if (byteArray.UsedLength > 0)
            {
                // Module1 sizes the existing array to UsedLength. The result is stored first and
                // then handed to GrabBuffer.
                Byte [] buffer = Module1._resizeByteArray(m_payloadBuffer, byteArray.UsedLength);
                m_payloadBuffer = buffer;
                byteArray.GrabBuffer(buffer, false);

            }//Valid size for extraction.
            else
            {
                m_payloadBuffer = null;
            }//Not valid size for extraction.
        }

        /// <summary>
        /// Unlike the audio and video setters, a uiCount of 0 leaves an empty array rather than
        /// null. The current array is reused when its length already equals uiCount, and resized
        /// otherwise. Its old contents do not matter because the copy below overwrites all uiCount
        /// bytes.
        /// </summary>
        public void SetPayload(Byte[] bufferIn, uint uiStart, uint uiCount)
        {
            Byte[] buffer = m_payloadBuffer;

            if (buffer == null)
                m_payloadBuffer = new byte[uiCount];
            else
            {
                if (buffer.Length != uiCount)
                    Array.Resize(ref m_payloadBuffer, (int)uiCount);
            }//Set a new value as the number of bytes has changed.

            //Finally copy the data into the payload's buffer.
            Array.Copy(bufferIn, uiStart, m_payloadBuffer, 0, uiCount);
        }//SetPayload

        public Byte[] Payload { get { return m_payloadBuffer; } }
        public List<RtmpMessage> RecoveredMsgList { get { return m_msgList; } }

        public override bool IsRaw { get { return true; } }

        public override RtmpMessage.eMsgType MsgType { get { return m_MsgType; } }

        public override byte[] ToBuffer(uint uiChunkSize)
        {
            Byte[] payload = m_payloadBuffer;
            return _combineMessageHeaderAndPayload(
                payload,
                (uint)payload.Length,
                uiChunkSize);
        }

        public override String ToString(RtmpMessage.eToStringFormat format)
        {
            StringBuilder strReturn = new StringBuilder();
            strReturn.AppendFormat("RtmpMessage,Raw AmfStreamId={0}, Time={1}, MsgTarget={2}, Data=",
                m_uiAmfStreamId, m_uiTimestamp, m_uiMsgTarget);
            // The format argument is ignored. A non-empty payload always gets its byte count, a
            // CRLF and the truncated dump with limit 16.
            if ((m_payloadBuffer != null) && (m_payloadBuffer.Length > 0))
            {
                int iTotal = m_payloadBuffer.Length;
                strReturn.AppendFormat("{0} bytes\r\n", iTotal);

                strReturn.Append(Module1._bufferToTruncatedString(m_payloadBuffer, 16));
            }
            else
                strReturn.Append("NONE");
            return strReturn.ToString();

        }//ToString
   }//RtmpMessage_Raw

}
