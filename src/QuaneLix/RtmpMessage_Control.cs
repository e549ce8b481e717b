/*
 * Encodes and decodes user-control events: a two-byte event code followed by arguments whose
 * layout depends on the code. ToBuffer and ReadParameters use the same per-code offsets and the
 * same byte-order flag, so a field written at a given offset is read back from that offset.
 * ToString prints the fields each layout uses. Fields not used by the current code keep whatever
 * value they had and are neither written nor printed. The two Build_ helpers create outgoing
 * messages on AMF stream id 2 with timestamp 0 and target 0, filling only the fields their event
 * needs.
 */
using QuaneLix.LowLevel;
using System;
using System.Text;

namespace QuaneLix
{
    public class RtmpMessage_Control : RtmpMessage
    {
        /// <summary>
        /// Values are written to the wire as numbered here, in two bytes. Codes 5, 8 to 25 and 28
        /// to 30 have no member.
        /// </summary>
        public enum eControlCode : uint
        {
            STREAM_BEGIN = 0,               // 1 params: streamID
            STREAM_EOF = 1,                 // 1 params: streamID
            STREAM_DRY = 2,                 // 1 params: streamID
            SET_BUFFER_SIZE = 3,            // 2 params: streamID, milliseconds
            STREAM_IS_RECORDED = 4,         // 1 params: streamID
            PING_REQUEST = 6,               // 1 params: ping time (milliseconds)
            PING_RESPONSE = 7,              // 1 params: ping time (milliseconds)
            SWFV_REQUEST = 26,              // kMsgCode_UpdateRequest
            SWFV_RESPONSE = 27,             // kMsgCode_UpdateResponse
            STREAM_BUFFER_EMPTY = 31,
            STREAM_BUFFER_READY = 32
        }

        /// <summary>
        /// Selects which of the fields below ToBuffer writes and ReadParameters fills; defaults to
        /// STREAM_BEGIN.
        /// </summary>
        private eControlCode    m_ControlCode;
        private UInt32          m_uiStreamId;
        private UInt32          m_uiPingTime;
        private UInt32          m_uiSetBufferLength;
        private byte[] m_responseBuffer; // used for SWF validation.

        public RtmpMessage_Control(uint uiAmfStreamId, uint uiTimestamp, uint uiMsgTarget) :
            base(uiAmfStreamId, uiTimestamp, uiMsgTarget)        
        {
            m_ControlCode = eControlCode.STREAM_BEGIN;
            m_uiStreamId = 0;
            m_uiPingTime = 0;
            m_uiSetBufferLength = 0;
            m_responseBuffer = null;
        }

        //////////////////////////////////////////////////////////////////
        #region Properties
        public eControlCode ControlCode
        {
            get { return m_ControlCode; }
            set { m_ControlCode = value; }
        }

        public UInt32 StreamId
        {
            get { return m_uiStreamId; }
            set { m_uiStreamId = value; }
        }

        public UInt32 PingTime
        {
            get { return m_uiPingTime; }
            set { m_uiPingTime = value; }
        }

        public UInt32 SetBufferLength
        {
            get { return m_uiSetBufferLength; }
            set { m_uiSetBufferLength = value; }
        }

        public byte[] ResponseBuffer
        {
            get { return m_responseBuffer; }
            set
            { 
                // Null clears the buffer. Otherwise the bytes are copied into an array this
                // message holds, reallocated only when the length differs, so later changes to the
                // caller's array do not reach the message. Example: setting a 42-byte array over
                // an existing 42-byte buffer reuses it.
                if (value == null)
                {
                    this.m_responseBuffer = null;
                }
                else
                {
                    int length = value.Length; 
                    if (this.m_responseBuffer == null || this.m_responseBuffer.Length != length)
                    {
                        Array.Resize(ref m_responseBuffer, length);
                    }
                    Array.Copy(value, this.m_responseBuffer, value.Length);
                }
            }
        }
        public override bool IsControl { get { return true; } }
        public override eMsgType MsgType { get { return eMsgType.Control; } }
        
         #endregion

        //////////////////////////////////////////////////////////////////
        #region Methods
        public override byte[] ToBuffer(uint uiChunkSize)
        {
            WrappedByteArray buffer = new WrappedByteArray();

            // The payload starts with the event code in two bytes, and every case below appends
            // after it. For example, PING_REQUEST gives 2 + 4 = 6 bytes and SET_BUFFER_SIZE gives
            // 2 + 4 + 4 = 10.
            buffer.AddUInt32((uint)m_ControlCode, WrappedByteArray.kSizeOf_UInt16, true);
            switch (m_ControlCode)
            {
                case eControlCode.STREAM_BEGIN:
                case eControlCode.STREAM_EOF:
                case eControlCode.STREAM_DRY:
                case eControlCode.STREAM_IS_RECORDED:
                    buffer.AddUInt32(m_uiStreamId, WrappedByteArray.kSizeOf_UInt32, true);
                    break;

                case eControlCode.SET_BUFFER_SIZE:
                    buffer.AddUInt32(m_uiStreamId, WrappedByteArray.kSizeOf_UInt32, true);
                    buffer.AddUInt32(m_uiSetBufferLength, WrappedByteArray.kSizeOf_UInt32, true);
                    break;

                case eControlCode.PING_REQUEST:
                case eControlCode.PING_RESPONSE:
                    buffer.AddUInt32(m_uiPingTime, WrappedByteArray.kSizeOf_UInt32, true);
                    break;

                // SWFV_REQUEST has no arguments, so its payload is only the code. SWFV_RESPONSE
                // appends ResponseBuffer unchanged, and also sends only the code when that buffer
                // is null.
                case eControlCode.SWFV_REQUEST:
					break;

                case eControlCode.SWFV_RESPONSE:
                    if (m_responseBuffer != null)
                    {
                        buffer.AddBuffer(m_responseBuffer);
                    }
					break;

                case eControlCode.STREAM_BUFFER_EMPTY:
                case eControlCode.STREAM_BUFFER_READY:
                    buffer.AddUInt32(m_uiStreamId, WrappedByteArray.kSizeOf_UInt32, true);
					break;
            }

            // A code with no case above gets just the two code bytes.
            byte[] ret = buffer.GetTightBuffer(false);
            return _combineMessageHeaderAndPayload(ret, (uint)ret.Length, uiChunkSize);
        }

        public override String ToString(eToStringFormat format)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("RtmpMessage,Control AmfStreamId={0}, Time={1}, MsgTarget={2}, Code={3}", 
                            m_uiAmfStreamId, m_uiTimestamp, m_uiMsgTarget, m_ControlCode);
            // Follows the same per-code fields as ToBuffer; the SWF validation bytes are never
            // printed.
            switch (m_ControlCode)
            {
                case eControlCode.STREAM_BEGIN:
                case eControlCode.STREAM_EOF:
                case eControlCode.STREAM_DRY:
                case eControlCode.STREAM_IS_RECORDED:
                    sb.AppendFormat(", StreamId={0}", m_uiStreamId);
                    break;

                case eControlCode.SET_BUFFER_SIZE:
                    sb.AppendFormat(", StreamId={0}, BufferLength={1}", m_uiStreamId, m_uiSetBufferLength);
                    break;

                case eControlCode.PING_REQUEST:
                case eControlCode.PING_RESPONSE:
                    sb.AppendFormat(", PingTime={0}", m_uiPingTime);
                    break;

                case eControlCode.SWFV_REQUEST:
                    break;

                case eControlCode.SWFV_RESPONSE:
                    break;

                case eControlCode.STREAM_BUFFER_EMPTY:
                case eControlCode.STREAM_BUFFER_READY:
                    sb.AppendFormat(", StreamId={0}", m_uiStreamId);
                    break;
            }
            return sb.ToString();
        }

        internal void ReadParameters(WrappedByteArray buffer)
        {
            // The code occupies bytes 0 and 1, so every argument is read from offset 2 onward;
            // SET_BUFFER_SIZE's second field sits at 2 + 4 = 6.
            UInt32  uiCode = buffer.GetUInt32At(0, WrappedByteArray.kSizeOf_UInt16, true);


            // The code is stored before the switch, so an unrecognised value is still kept in
            // ControlCode while no other field changes.
            m_ControlCode = (eControlCode)uiCode;
            switch(uiCode)
            {
                case (uint)eControlCode.STREAM_BEGIN:
                case (uint)eControlCode.STREAM_EOF:
                case (uint)eControlCode.STREAM_DRY:
                case (uint)eControlCode.STREAM_IS_RECORDED:
                    m_uiStreamId = buffer.GetUInt32At(2, WrappedByteArray.kSizeOf_UInt32, true);
                    break;

                case (uint)eControlCode.SET_BUFFER_SIZE:
                    m_uiStreamId = buffer.GetUInt32At(2, WrappedByteArray.kSizeOf_UInt32, true);
                    m_uiSetBufferLength = buffer.GetUInt32At(2 + WrappedByteArray.kSizeOf_UInt32, WrappedByteArray.kSizeOf_UInt32, true);
                    break;

                case (uint)eControlCode.PING_REQUEST:
                case (uint)eControlCode.PING_RESPONSE:
                    m_uiPingTime = buffer.GetUInt32At(2, WrappedByteArray.kSizeOf_UInt32, true);
                    break;

                case (uint)eControlCode.SWFV_REQUEST:
                    if (2 == (buffer.GetUsedLength() - 1))
                    { // if there's a terminating nul byte, as sent by at least one server
                        buffer.GetByteAt(2);
                    }
                    break;

                case (uint)eControlCode.SWFV_RESPONSE:
                    uint expectedDataSize = 0x2A; // 42

                    // The buffer is sized to 42 bytes before reading, and the bytes are taken from
                    // after the two code bytes.
                    m_responseBuffer = Module1._resizeByteArray(m_responseBuffer, expectedDataSize);

                    // read 42 bytes
                    buffer.GetBytesAt(m_responseBuffer, 2, expectedDataSize);
                    break;

                case (uint)eControlCode.STREAM_BUFFER_EMPTY:
                case (uint)eControlCode.STREAM_BUFFER_READY:
					m_uiStreamId = buffer.GetUInt32At(2, WrappedByteArray.kSizeOf_UInt32, true);
                    break;
            }
        }

        #endregion

        //////////////////////////////////////////////////////////////////
        #region Statics
        public static RtmpMessage_Control Build_SetBufferSize(RtmpConnection conn, UInt32 uiStreamId, UInt32 uiTicks)
        {
            // Both builders use AMF stream id 2 with timestamp 0 and target 0; conn is not read.
            RtmpMessage_Control msg = new RtmpMessage_Control(2, 0, 0);

            // uiTicks goes into the buffer-length field, which ToBuffer writes after the stream
            // id.
            msg.m_ControlCode = eControlCode.SET_BUFFER_SIZE;
            msg.m_uiStreamId = uiStreamId;
            msg.m_uiSetBufferLength = uiTicks;

            return msg;
        }


        public static RtmpMessage_Control Build_Pong(RtmpConnection conn, RtmpMessage_Control pingMsg)
        {
            RtmpMessage_Control msg = new RtmpMessage_Control(2, 0, 0);

            // The pong echoes the ping's time unchanged; no other field is copied from pingMsg.
            msg.m_ControlCode = eControlCode.PING_RESPONSE;
            msg.m_uiPingTime = pingMsg.m_uiPingTime;

            return msg;
        }

        #endregion
    }
}
