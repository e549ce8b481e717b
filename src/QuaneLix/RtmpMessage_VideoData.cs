/*
 * Holds the payload of an RTMP video message as one byte array and serializes it through the base
 * class's header-and-chunk combiner. The payload can be taken from a parser's WrappedByteArray or
 * copied from a slice of a caller's array. Either way, a zero length stores null. ToBuffer and
 * ToString work only from that stored array, so it is set before either is used.
 */
using System;
using System.Text;


using System.Net.Sockets;

using QuaneLix.LowLevel;

namespace QuaneLix
{
    public class RtmpMessage_VideoData : RtmpMessage
    {
        /// <summary>
        /// Null both before any data is set and after an empty payload is given.
        /// </summary>
        Byte[] m_dataBuffer;

        public RtmpMessage_VideoData(uint uiAmfStreamId, uint uiTimestamp, uint uiMsgTarget)
            : base(uiAmfStreamId, uiTimestamp, uiMsgTarget)
        {
            m_dataBuffer = null;
        }

        internal void SetData(WrappedByteArray byteArray)
        {
            if (byteArray.UsedLength > 0)
            {
                // Module1 returns an array of UsedLength bytes from the old one. It is kept in the
                // field and then passed to GrabBuffer, so the extraction lands in the stored
                // array.
                Byte[] buffer = Module1._resizeByteArray(
                    m_dataBuffer,
                    byteArray.UsedLength);
                m_dataBuffer = buffer;

                byteArray.GrabBuffer(buffer, false);

            }//Valid size for extraction.
            else
            {
                m_dataBuffer = null;
            }//Not valid size for extraction.

        }//SetData - through buffer

        public void SetData(Byte[] buffer, uint uiStart, uint uiCount)
        {
            // Each call allocates its own array, which keeps this payload separate from the
            // caller's buffer. With uiStart 0 and uiCount 5, the first five bytes are copied.
            if (uiCount > 0)
            {
                Byte[] dataBuffer = new Byte[uiCount];
                m_dataBuffer = dataBuffer;

                //Finally copy the data into the payload's buffer.
                Array.Copy(buffer, uiStart, dataBuffer, 0, uiCount);
            }//Setting data.
            else
                m_dataBuffer = null;
        }//SetData - byte[]

        public Byte[] Data { get { return m_dataBuffer; } }

        public override bool IsVideoData { get { return true; } }

        public override RtmpMessage.eMsgType MsgType { get { return RtmpMessage.eMsgType.VideoData; } }

        public override byte[] ToBuffer(uint uiChunkSize)
        {
            Byte[] payload = m_dataBuffer;
            return _combineMessageHeaderAndPayload(
                payload,
                (uint)payload.Length,
                uiChunkSize);
        }

        public override String ToString(RtmpMessage.eToStringFormat format)
        {
            StringBuilder strReturn = new StringBuilder();
            strReturn.AppendFormat("RtmpMessage, VIDEODATA AmfStreamId={0}, Time={1}, MsgTarget={2}, Data=",
                m_uiAmfStreamId, m_uiTimestamp, m_uiMsgTarget);
            // For a 1200-byte frame, FullSingleLine prints only "1200 bytes". MultiLine adds a
            // line break and the dump truncated with limit 16. Any other format joins the dump
            // with ", ".
            if ((m_dataBuffer != null) && (m_dataBuffer.Length > 0))
            {
                int iTotal = m_dataBuffer.Length;
                strReturn.AppendFormat("{0} bytes", iTotal);

                if (format != eToStringFormat.FullSingleLine)
                {
                    if (format == eToStringFormat.MultiLine)
                        strReturn.Append(BytesHelper.NewLine);
                    else
                        strReturn.Append(", ");
                    strReturn.Append(Module1._bufferToTruncatedString(m_dataBuffer, 16));
                }
            }
            else
                strReturn.Append("NONE");
            return strReturn.ToString();

        }//ToString

    }//RtmpMessage_VideoData
}
