/*
 * Carries a metadata message whose whole payload is an AMF0 parameter list. The list is created in
 * the constructor and exposed for callers to fill. ToBuffer serializes the parameters in list
 * order and wraps them with the message header for the given chunk size.
 */
using System;
using System.Text;


using System.Net.Sockets;

using QuaneLix.LowLevel;

namespace QuaneLix
{
    public class RtmpMessage_MetaDataAmf0 : RtmpMessage
    {
        /// <summary>
        /// Created once in the constructor and not replaced anywhere here, so Parameters returns
        /// the same list for the life of the message.
        /// </summary>
        RtmpParameterList m_Parameters;

        public RtmpMessage_MetaDataAmf0(uint uiAmfStreamId, uint uiTimestamp, uint uiMsgTarget)
            : base(uiAmfStreamId, uiTimestamp, uiMsgTarget)
        {
            m_Parameters = new RtmpParameterList();
        }

        public RtmpParameterList Parameters { get { return m_Parameters; } }

        public override bool IsMetaDataAmf0 { get { return true; } }

        public override RtmpMessage.eMsgType MsgType { get { return RtmpMessage.eMsgType.MetaData_AMF0; } }


        public override byte[] ToBuffer(uint uiChunkSize)
        {
            //The only param on this message is the parameters themselves.
            Byte[] bufferParams = m_Parameters.ToBuffer();

            // The payload length is the serialized list's length, so an empty list yields a
            // message with no payload bytes.
            return _combineMessageHeaderAndPayload(
                bufferParams,
                (uint)bufferParams.Length,
                uiChunkSize);
        }//ToBuffer

        public override String ToString(RtmpMessage.eToStringFormat format)
        {
            StringBuilder strReturn = new StringBuilder();
            strReturn.AppendFormat("RtmpMessage,MetaData(AMF0) AmfStreamId={0}, Time={1}, MsgTarget={2}, Params={3}",
                m_uiAmfStreamId, m_uiTimestamp, m_uiMsgTarget, m_Parameters.Count);
            // The header always shows the parameter count. FullSingleLine appends the parameters
            // comma-separated on the same line. MultiLine puts them on new lines at indent 0. Any
            // other format prints only the count.
            if (m_Parameters.Count > 0)
            {
                if (format == eToStringFormat.FullSingleLine)
                    strReturn.AppendFormat(" {0}", m_Parameters._ToString(RtmpParameter.eToStringFormat.FullSingleLine, 1));
                else if (format == eToStringFormat.MultiLine)
                {
                    strReturn.Append(BytesHelper.NewLine);
                    strReturn.Append(m_Parameters._ToString(RtmpParameter.eToStringFormat.MulitLine, 0));
                }//Multi line header.
            }//Has parameters.

            return strReturn.ToString();

        }//ToString

    }//RtmpMessageMetaDataAmf0
}
