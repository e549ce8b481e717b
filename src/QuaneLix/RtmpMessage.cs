/*
 * Base for RTMP messages. Each message carries an AmfStreamId, a timestamp and a message target,
 * while subclasses supply the message type, the Is... flags and their own serialization.
 * _combineMessageHeaderAndPayload turns a subclass's payload into wire bytes. It writes one
 * message header, then cuts the payload into pieces no larger than the chunk size, with a one-byte
 * continuation header before each piece after the first.
 */
using System;
using QuaneLix.LowLevel;

namespace QuaneLix
{
    public abstract class RtmpMessage
    {
        //----------------------------------------
        #region enum

        public enum eMsgType : int
        {
            /// <summary>
            /// Values are the message-type byte written after the header's length field;
            /// IsValidMsgType does not accept None.
            /// </summary>
            None = 0x00,

            SetChunkSize = 0x01,
            Abort = 0x02,
            DataAck = 0x03,

            Control = 0x04,
            WindowAckSize = 0x05,
            SetPeerBW = 0x06,

            Unknown0x07 = 0x07, // RTMP-Specification calls this audio, but it has a different structure.
            AudioData = 0x08,
            VideoData = 0x09,

            MetaData_AMF3 = 0x0F,
            SharedObject_AMF3 = 0x10,
            Command_AMF3 = 0x11,

            MetaData_AMF0 = 0x12, // Datastructures as AMF0
            SharedObject_AMF0 = 0x13,
            Command_AMF0 = 0x14,

            Unknown0x15 = 0x15,
            Aggregate = 0x16
        }

        /// <summary>
        /// Values go into the top two bits of the first header byte.
        /// _combineMessageHeaderAndPayload picks only the 12-byte or the 8-byte form, and writes
        /// the one-byte form as 0xC0 on continuation pieces.
        /// </summary>
        public enum eHeaderSizeFlag : int
        {
            HeaderSize12Bytes = 0,
            HeaderSize8Bytes = 1,
            HeaderSize4Bytes = 2,
            HeaderSize1Byte = 3,
        }

        public enum eToStringFormat : int
        {
            SingleLine = 0,
            MultiLine = 1,
            FullSingleLine = 2,
        }

        #endregion
        //----------------------------------------

        #region Member variables

        protected uint m_uiAmfStreamId;
        protected uint m_uiTimestamp;
        protected uint m_uiMsgTarget;
        /// <summary>
        /// The constructor sets this to true; false forces the 12-byte header even when the message
        /// target is zero.
        /// </summary>
        protected Boolean m_bUseSmallestPossibleHeader;

        public static uint MsgTarget_NetworkConnection = 0;
        public static String CommandResult_Result = "_result";
        public static String CommandResult_Error = "_error";

        #endregion

        //----------------------------------------

        #region Properties
        public abstract eMsgType MsgType { get; }

        public uint AmfStreamId
        {
            get { return (m_uiAmfStreamId); }
        }

        /// <summary>
        /// The timestamp is (mostly) set to zero in RTMP-communications. Only tags issued by the video-encoder increases the timestamp.
        /// </summary>
        public uint Timestamp
        {
            get { return (m_uiTimestamp); }
        }

        /// <summary>
        /// For almost all messages this value is Zero. For some messages like the ping-command(a netstatus-command issued by the server) is a value greater than zero.
        /// </summary>
        public uint MsgTarget
        {
            get { return (this.m_uiMsgTarget); }
        }

        public Boolean UseSmallestPossibleHeader
        {
            get { return m_bUseSmallestPossibleHeader; }
            set { m_bUseSmallestPossibleHeader = value; }
        }

        #endregion

        //----------------------------------------

        #region Constructor
        
        protected RtmpMessage(uint uiAmfStreamId, uint uiTimestamp, uint uiMsgTarget)
        {
            m_uiAmfStreamId = uiAmfStreamId;
            m_uiTimestamp = uiTimestamp;
            m_uiMsgTarget = uiMsgTarget;
            m_bUseSmallestPossibleHeader = true;
        }

        #endregion

        //----------------------------------------
        #region Properties

        public virtual bool IsRaw
        {
            get { return false; }
        }

        public virtual bool IsCommandAmf0
        {
            get { return false; }
        }

        public virtual bool IsDataAck
        {
            get { return false; }
        }

        public virtual bool IsControl
        {
            get { return false; }
        }

        public virtual bool IsSetPeerBW
        {
            get { return false; }
        }

        public virtual bool IsSetChunkSize
        {
            get { return false; }
        }

        public virtual bool IsWindowAckSize
        {
            get { return false; }
        }

        public virtual bool IsAudioData
        {
            get { return false; }
        }

        public virtual bool IsMetaDataAmf0
        {
            get { return false; }
        }

        public virtual bool IsVideoData
        {
            get { return false; }
        }

        public virtual bool IsAggregate
        {
            get { return false; }
        }

        #endregion

        //----------------------------------------

        #region methods

        public abstract byte[] ToBuffer(uint uiChunkSize);

        /// <summary>
        /// The parameterless form uses the single-line format.
        /// </summary>
        public override String ToString()
        {
            return (ToString(eToStringFormat.SingleLine));
        }

        public abstract string ToString(eToStringFormat format);

        /// <summary>
        /// Builds the wire form of one message from the first uiPayloadLength bytes of
        /// payloadBuffer. uiChunkSize must be above zero, because each loop pass advances by at
        /// most that many bytes. Example: AmfStreamId 3, target 0, 300 payload bytes and chunk size
        /// 128 give an 8-byte header starting with 0x43. Then come pieces of 128, 128 and 44 bytes,
        /// the last two each preceded by 0xC3, for 310 bytes in all.
        /// </summary>
        internal byte[] _combineMessageHeaderAndPayload(Byte[] payloadBuffer, uint uiPayloadLength, uint uiChunkSize)
        {
            WrappedByteArray wbb = new WrappedByteArray();

            eHeaderSizeFlag flags = eHeaderSizeFlag.HeaderSize12Bytes;
            // A nonzero target needs the 12-byte form, since it is the only form that carries the
            // target.
            if (0 == m_uiMsgTarget && m_bUseSmallestPossibleHeader)
                flags = eHeaderSizeFlag.HeaderSize8Bytes;

            // Only the low six bits of the id fit beside the two format bits.
            wbb.AddByte((byte)((m_uiAmfStreamId & 0x3F) | ((byte)flags << 6)));
            // Timestamp and length take three bytes each, which with the type byte gives 8 bytes;
            // the target adds 4 more for 12.
            wbb.AddUInt32(m_uiTimestamp, 3, true);
            wbb.AddUInt32(uiPayloadLength, 3, true);
            wbb.AddByte((byte)this.MsgType);

            if (eHeaderSizeFlag.HeaderSize12Bytes == flags)
            {
                // Specify the message target of the sent message.
                // Normal Network-Communication is zero. Only special messages like the heartbeat(Ping-Request) are sent with a message target unequal to zero.
                wbb.AddUInt32(m_uiMsgTarget, 4, false);
            }

            // A zero-length payload yields the header alone.
            if (uiPayloadLength > 0)
            {
                // create the message body 'chunks'.
                uint uiTargetOffset = 0;
                for (; uiTargetOffset < uiPayloadLength ; )
                {
                    uint uiBytesToAdd = Math.Min((uiPayloadLength - uiTargetOffset), uiChunkSize);

                    // The first piece follows the full header directly; only the later pieces get
                    // the one-byte header.
                    if (uiTargetOffset > 0)
                    {
                        // RTMP spec: Type 3: 1 byte, Resulting in a 1 per packet stream 
                        wbb.AddByte((byte)(m_uiAmfStreamId | 0xC0));
                    }

                    wbb.AddBuffer(payloadBuffer, (int)uiTargetOffset, (int)uiBytesToAdd);

                    uiTargetOffset += uiBytesToAdd;
                }
            }

            return (wbb.GetTightBuffer(false));
        }

        /// <summary>
        /// True only for the named types listed. None, the gap from 0x0A to 0x0E and anything above
        /// 0x16 all give false.
        /// </summary>
        public static bool IsValidMsgType(eMsgType msgType)
        {
            return msgType == eMsgType.SetChunkSize ||
                    msgType == eMsgType.Abort ||
                    msgType == eMsgType.DataAck ||
                    msgType == eMsgType.Control ||
                    msgType == eMsgType.WindowAckSize ||
                    msgType == eMsgType.SetPeerBW ||
                    msgType == eMsgType.Unknown0x07 ||
                    msgType == eMsgType.AudioData ||
                    msgType == eMsgType.VideoData ||
                    msgType == eMsgType.MetaData_AMF3 ||
                    msgType == eMsgType.SharedObject_AMF3 ||
                    msgType == eMsgType.Command_AMF3 ||
                    msgType == eMsgType.MetaData_AMF0 ||
                    msgType == eMsgType.SharedObject_AMF0 ||
                    msgType == eMsgType.Command_AMF0 ||
                    msgType == eMsgType.Unknown0x15 ||
                    msgType == eMsgType.Aggregate;
        }
        #endregion

    }

}
