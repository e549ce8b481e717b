/*
 * Builds, serialises and prints AMF0 command messages. Each instance holds an ordered
 * RtmpParameterList whose first entry is the command name. ToBuffer serialises that list as the
 * payload and hands it to the base class, which adds the message header for the given chunk size.
 * The static Build_ methods assemble specific commands, and several of them draw transaction ids,
 * AMF stream ids and timestamps from the RtmpConnection passed in, so calling them advances that
 * connection's counters. GetNetStreamResponse works the other way, pulling the status code out of
 * a received onStatus or onPlayStatus command.
 */
using QuaneLix.LowLevel;
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace QuaneLix
{
    public class RtmpMessage_CommandAmf0 : RtmpMessage
    {
        /// <summary>
        /// Parameters in wire order; created empty in the constructor and never reassigned here, so
        /// callers fill it through the Parameters property.
        /// </summary>
        private RtmpParameterList   m_Parameters;

        public RtmpMessage_CommandAmf0(uint uiAmfStreamId, uint uiTimestamp, uint uiMsgTarget) :
            base(uiAmfStreamId, uiTimestamp, uiMsgTarget)        
        {
            m_Parameters = new RtmpParameterList();
        }

        //////////////////////////////////////////////////////////////////
        #region Properties
        public RtmpParameterList Parameters
        {
            get { return m_Parameters; }
        }

        public override bool IsCommandAmf0 { get { return true; } }
        public override eMsgType MsgType { get { return eMsgType.Command_AMF0; } }

        #endregion

        //////////////////////////////////////////////////////////////////
        #region Methods
        
        public override byte[] ToBuffer(uint uiChunkSize)
        {
            // The serialised parameter list is the entire payload; its length is passed separately
            // as the payload size.
            byte[] parametersBuffer = m_Parameters.ToBuffer();
            return _combineMessageHeaderAndPayload(parametersBuffer, (uint)parametersBuffer.Length, uiChunkSize);
        }

        public override String ToString(eToStringFormat format)
        {
            StringBuilder sb = new StringBuilder();
            // The header always reports the parameter count. Parameter detail is appended only
            // when there is at least one parameter and the format is FullSingleLine or MultiLine,
            // so any other format gives just this line.
            sb.AppendFormat("RtmpMessage,Command(AMF0) AmfStreamId={0}, Time={1}, MsgTarget={2}, Parameters={3}",
                            m_uiAmfStreamId, m_uiTimestamp, m_uiMsgTarget, m_Parameters.Count);
            if (m_Parameters.Count > 0)
            {
                if (format == eToStringFormat.FullSingleLine)
                {
                    sb.AppendFormat(" {0}", m_Parameters._ToString(RtmpParameter.eToStringFormat.FullSingleLine,1));
                }
                else if (format == eToStringFormat.MultiLine)
                {
                    sb.Append(BytesHelper.NewLine);
                    sb.Append(m_Parameters._ToString(RtmpParameter.eToStringFormat.MulitLine,0));
                }
            }
            return sb.ToString();
        }

        internal String GetNetStreamResponse()
        {
            // Accepts only a command with exactly four parameters whose first entry is a string;
            // anything else yields null rather than throwing.
            if (m_Parameters.Count != 4)
            {
                return null;
            }
            if (m_Parameters[0].AmfDataType != RtmpParameter.eAmfDataType.CharString)
            {
                return null;
            }
            String           strResult = null;
            String           strFirstParam = ((RtmpParameter_String)m_Parameters[0]).Data;
            int i;

            // ignoreCase is false, so the match is case-sensitive and "OnStatus" is rejected.
            if ((String.Compare(strFirstParam, "onStatus", false) != 0) &&
                (String.Compare(strFirstParam, "onPlayStatus", false) != 0)
                )
            {
                return null;
            }
            i = 1;
            if (1 < m_Parameters.Count)
            {
                // Scans from index 1, skipping the command name, for the first Object parameter
                // that has a "code" entry, and stops there; if none has one, strResult stays null.
                // Example: for ["onStatus", 0, null, {level, code}], indexes 1 and 2 are skipped
                // as non-objects and index 3 supplies the code.
                do 
                {
                    if (m_Parameters[i].AmfDataType == RtmpParameter.eAmfDataType.Object)
                    {
                        strResult = ((RtmpParameter_Object)m_Parameters[i]).Parameters.LabelToData("code");
                        if (strResult != null)
                        {
                            break;
                        }
                    }
                    i++;
                } while (i < m_Parameters.Count);
            }

            return strResult;
        }

        #endregion

        //////////////////////////////////////////////////////////////////
        #region Statics

        public static RtmpMessage_CommandAmf0 Build_NetConnection_Connect(
                                                                RtmpConnection conn,
                                                                String strApp,
                                                                String strFlashVersion,
                                                                String strSwfUrl,
                                                                String strTcUrl,
                                                                bool bFPad,
                                                                RtmpConnection.eCaps Caps,
                                                                RtmpConnection.eAudioCodec AudioCodecs,
                                                                RtmpConnection.eVideoCodec VideoCodecs,
                                                                RtmpConnection.eVideoFunction VideoFunction,
                                                                String strPageUrl
                                                                )
        {
            // connect is sent as name, a fixed transaction id of 1, and one object of connection
            // properties. conn is not read, and the message uses AMF stream id 3 with timestamp 0
            // and target 0.
            RtmpMessage_CommandAmf0 msg = new RtmpMessage_CommandAmf0(3, 0, 0);
            RtmpParameter_Object    obj;

            // Previous FP 13.0.0.260 has issues does not like header that aren't type 0 on the connect message.
            msg.m_bUseSmallestPossibleHeader = false;

            msg.Parameters.Add(new RtmpParameter_String(null, "connect"));
            msg.Parameters.Add(new RtmpParameter_Number(null, 1.0));
            obj = new RtmpParameter_Object(null);
            msg.Parameters.Add(obj);

            // Each string property is added only when it is non-null and non-empty, so passing ""
            // or null leaves that key out of the object. fpad is the exception and is always
            // present, after tcUrl.
            if ((strApp != null) && 
                (strApp.Length > 0))
            {
                obj.Parameters.Add(new RtmpParameter_String("app", strApp));
            }
            if ((strFlashVersion != null) && 
                (strFlashVersion.Length > 0))
            {
                obj.Parameters.Add(new RtmpParameter_String("flashVer", strFlashVersion));
            }
            if ((strSwfUrl != null) && 
                (strSwfUrl.Length > 0))
            {
                obj.Parameters.Add(new RtmpParameter_String("swfUrl", strSwfUrl));
            }
            if ((strTcUrl != null) && 
                (strTcUrl.Length > 0))
            {
                obj.Parameters.Add(new RtmpParameter_String("tcUrl", strTcUrl));
            }

            obj.Parameters.Add(new RtmpParameter_Boolean("fpad", bFPad));
            // A not-specified value omits the property; any other flags are sent as an AMF number.
            if (Caps != RtmpConnection.eCaps.NotSpecified)
            {
                obj.Parameters.Add(new RtmpParameter_Number("capabilities", (double)Caps));
            }
            if(AudioCodecs != RtmpConnection.eAudioCodec.SUPPORT_SND_NOT_SPECIFIED)
            {
                obj.Parameters.Add(new RtmpParameter_Number("audioCodecs", (double)AudioCodecs));
            }
            if (VideoCodecs != RtmpConnection.eVideoCodec.SUPPORT_VID_NOT_SPECIFIED)
            {
                obj.Parameters.Add(new RtmpParameter_Number("videoCodecs", (double)VideoCodecs));
            }
            if (VideoFunction != RtmpConnection.eVideoFunction.SUPPORT_VID_NOT_SPECIFIED)
            {
                obj.Parameters.Add(new RtmpParameter_Number("videoFunction", (double)VideoFunction));
            }
            if ((strPageUrl != null) && 
                (strPageUrl.Length > 0))
            {
                obj.Parameters.Add(new RtmpParameter_String("pageUrl", strPageUrl));
            }


            return msg;
        }

        public static RtmpMessage_CommandAmf0 Build_NetConnection_CreateStream(RtmpConnection conn)
        {
            // createStream takes the connection's timestamp and a fresh transaction id, followed
            // by an AMF null in place of a command object.
            RtmpMessage_CommandAmf0 msg = new RtmpMessage_CommandAmf0(3, conn.Timestamp, 0);

            msg.Parameters.Add(new RtmpParameter_String(null, "createStream"));
            msg.Parameters.Add(new RtmpParameter_Number(null, conn.GetNextTransactionId()));
            msg.Parameters.Add(new RtmpParameter_Null(null));

            return msg;
        }

        public static RtmpMessage_CommandAmf0 Build_NetStream_Play(RtmpConnection conn, UInt32 uiStreamId, String strStreamName, double dblStart, double dblDuration)
        {
            // play is addressed to the given stream id through the message target, and takes a new
            // AMF stream id from the connection.
            RtmpMessage_CommandAmf0 msg = new RtmpMessage_CommandAmf0(conn.GetNextAmfStreamId(), 0, uiStreamId);

            msg.Parameters.Add(new RtmpParameter_String(null, "play"));
            msg.Parameters.Add(new RtmpParameter_Number(null, conn.GetNextTransactionId()));
            msg.Parameters.Add(new RtmpParameter_Null(null));
            msg.Parameters.Add(new RtmpParameter_String(null, strStreamName));
            msg.Parameters.Add(new RtmpParameter_Number(null, dblStart));
            // A duration of exactly 0.0 omits the last argument, giving five parameters; any other
            // value, including a negative one, is sent. Example: dblDuration 0 gives [play, id,
            // null, name, start].
            if (dblDuration != 0.0)
            {
                msg.Parameters.Add(new RtmpParameter_Number(null, dblDuration));
            }

            return msg;
        }

        public static RtmpMessage_CommandAmf0 Build_NetStream_Pause(RtmpConnection conn, UInt32 uiStreamId, bool bPause, double dblTicks)
        {
            // pause carries transaction id 0 rather than a fresh one and an empty object as its
            // command object, followed by the pause flag and the position in dblTicks.
            RtmpMessage_CommandAmf0 msg = new RtmpMessage_CommandAmf0(conn.GetNextAmfStreamId(), conn.Timestamp, uiStreamId);

            msg.Parameters.Add(new RtmpParameter_String(null, "pause"));
            msg.Parameters.Add(new RtmpParameter_Number(null, 0.0));
            msg.Parameters.Add(new RtmpParameter_Object(null));
            msg.Parameters.Add(new RtmpParameter_Boolean(null, bPause));
            msg.Parameters.Add(new RtmpParameter_Number(null, dblTicks));

            return msg;
        }
        
        public static RtmpMessage_CommandAmf0 Build_NetStream_Seek(RtmpConnection conn, UInt32 uiStreamId, double dblTicks)
        {
            // Same layout as pause without the flag: name, transaction id 0, empty object, then
            // the position.
            RtmpMessage_CommandAmf0 msg = new RtmpMessage_CommandAmf0(conn.GetNextAmfStreamId(), conn.Timestamp, uiStreamId);

            msg.Parameters.Add(new RtmpParameter_String(null, "seek"));
            msg.Parameters.Add(new RtmpParameter_Number(null, 0.0));
            msg.Parameters.Add(new RtmpParameter_Object(null));
            msg.Parameters.Add(new RtmpParameter_Number(null, dblTicks));

            return msg;
        }
        
        public static RtmpMessage_CommandAmf0 Build_NetStream_DeleteStream(RtmpConnection conn, UInt32 uiStreamId)
        {
            // The stream id appears twice, as the message target and as the final AMF number
            // argument.
            RtmpMessage_CommandAmf0 msg = new RtmpMessage_CommandAmf0(conn.GetNextAmfStreamId(), conn.Timestamp, uiStreamId);

            msg.Parameters.Add(new RtmpParameter_String(null, "deleteStream"));
            msg.Parameters.Add(new RtmpParameter_Number(null, 0.0));
            msg.Parameters.Add(new RtmpParameter_Null(null));
            msg.Parameters.Add(new RtmpParameter_Number(null, uiStreamId));

            return msg;
        }

        public static RtmpMessage_CommandAmf0 Build_NetStream_GetStreamLength(RtmpConnection conn, string strStreamName)
        {
            // The target is 0 rather than a stream id; the stream is identified only by the name
            // in the fourth parameter.
            RtmpMessage_CommandAmf0 msg = new RtmpMessage_CommandAmf0(conn.GetNextAmfStreamId(), conn.Timestamp, 0);

            msg.Parameters.Add(new RtmpParameter_String(null, "getStreamLength"));
            msg.Parameters.Add(new RtmpParameter_Number(null, conn.GetNextTransactionId()));
            msg.Parameters.Add(new RtmpParameter_Null(null));
            msg.Parameters.Add(new RtmpParameter_String(null, strStreamName));

            return msg;
        }

        
        public static RtmpMessage_CommandAmf0 Build_NetStream_CheckBandwidth(RtmpConnection conn)
        {
            // checkbw uses the same fixed AMF stream id 3 and timestamp 0 as connect, but draws
            // its transaction id from the connection.
            RtmpMessage_CommandAmf0 msg = new RtmpMessage_CommandAmf0(3, 0, 0);

            // Previous FP 13.0.0.260 has issues does not like header that aren't type 0 on the connect message.
            msg.m_bUseSmallestPossibleHeader = false;
    
            msg.Parameters.Add(new RtmpParameter_String(null, "checkbw"));
            msg.Parameters.Add(new RtmpParameter_Number(null, conn.GetNextTransactionId()));
            msg.Parameters.Add(new RtmpParameter_Null(null));

            return msg;
        }

        public static RtmpMessage_CommandAmf0 Build_NetStream_CheckBandwidthResult(RtmpConnection conn) 
        {
            // The timestamp is computed from m_uiBWCheckCounter before the post-increment on the
            // last parameter, so both use the same value and the counter rises by one per call.
            // Example: counter 2 gives timestamp 44 and last parameter 2, leaving the counter at
            // 3.
            RtmpMessage_CommandAmf0 msg = new RtmpMessage_CommandAmf0(3, conn.m_uiBWCheckCounter * 22, 0);

            // Previous FP 13.0.0.260 has issues does not like header that aren't type 0 on the connect message.
            msg.m_bUseSmallestPossibleHeader = false;
    
            msg.Parameters.Add(new RtmpParameter_String(null, "_result"));
            msg.Parameters.Add(new RtmpParameter_Number(null, conn.GetNextTransactionId()));
            msg.Parameters.Add(new RtmpParameter_Null(null));
            msg.Parameters.Add(new RtmpParameter_Number(null, conn.m_uiBWCheckCounter++));

            return msg;
        }


        public static RtmpMessage_CommandAmf0 Build_NetConnection_FCSubscribe(RtmpConnection conn, uint uiStreamId, string strStream, bool bSubscribe)
        {
            // FCSubscribe and FCUnsubscribe share one layout and differ only in the name chosen by
            // bSubscribe. uiStreamId is not used here, and the target stays 0.
            RtmpMessage_CommandAmf0 msg = new RtmpMessage_CommandAmf0(conn.GetNextAmfStreamId(), 0, 0);

            if(bSubscribe)
            {
                msg.Parameters.Add(new RtmpParameter_String(null, "FCSubscribe"));
            }
            else
            {
                msg.Parameters.Add(new RtmpParameter_String(null, "FCUnsubscribe"));
            }
            
            msg.Parameters.Add(new RtmpParameter_Number(null, conn.GetNextTransactionId()));
            msg.Parameters.Add(new RtmpParameter_Null(null));
            msg.Parameters.Add(new RtmpParameter_String(null, strStream));

            return msg;
        }

        #endregion
 
    }
}
