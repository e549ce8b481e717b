using System;
using System.Collections.Generic;
using System.Text;

using QuaneLix.LowLevel;

namespace QuaneLix
{
    /// <summary>
    /// Turns the bytes the worker reads from the socket into messages. Whole chunks are taken from
    /// the front of the socket buffer at the connection's current chunk size; the last header of
    /// each chunk stream is kept, because chunks of formats 1 to 3 leave out the fields that
    /// repeat. Once the bytes cannot be parsed, TrippedError says why and nothing more is read.
    /// </summary>
    internal class RtmpParser
    {
        /// <summary>
        /// The last header seen on one chunk stream, and the message its chunks are filling.
        /// </summary>
        private class ChunkStreamState
        {
            public uint m_uiTimestamp;
            public uint m_uiTimestampDelta;
            public uint m_uiMsgSize;
            public RtmpMessage.eMsgType m_MsgType;
            public uint m_uiMsgTarget;
            public bool m_bExtendedTimestamp;
            public RtmpParserPendingMessage m_pending;
        }

        private readonly RtmpConnection m_conn;
        private readonly Dictionary<uint, ChunkStreamState> m_chunkStreams = new Dictionary<uint, ChunkStreamState>();
        private string m_strTrippedError;

        public string TrippedError { get { return m_strTrippedError; } }

        public RtmpParser(RtmpConnection conn)
        {
            m_conn = conn;
            m_strTrippedError = null;
        }

        #region Chunks

        /// <summary>
        /// Consumes whole chunks from the front of socketBuffer until one completes a message, and
        /// returns that message; null when more bytes are needed or the parser has tripped. A
        /// chunk that is only partly there stays in the buffer for the next call.
        /// </summary>
        public RtmpMessage Process(WrappedByteArray socketBuffer)
        {
            RtmpMessage msgComplete = null;
            int iPos = 0;

            while (msgComplete == null && m_strTrippedError == null)
            {
                int iNext = _readChunk(socketBuffer, iPos, ref msgComplete);
                if (iNext < 0)
                    break;
                iPos = iNext;
            }

            // One move of the remaining bytes per call, however many chunks were read.
            socketBuffer.DiscardFront(iPos);
            return msgComplete;
        }

        /// <summary>
        /// Reads the chunk at iPos and returns the position after it, or -1 when the buffer does
        /// not hold all of it yet (or the parser trips). Nothing is kept from a chunk that is not
        /// whole.
        /// </summary>
        private int _readChunk(WrappedByteArray buffer, int iPos, ref RtmpMessage msgComplete)
        {
            int iUsed = buffer.GetUsedLength();
            if (iPos >= iUsed)
                return -1;

            // Basic header: the format in the top two bits, the chunk stream id in the low six. Ids
            // 0 and 1 announce a 1- or 2-byte id (little-endian) that follows, counted from 64.
            byte bFirst = buffer.GetByteAt(iPos++);
            int iFormat = bFirst >> 6;
            uint uiChunkStreamId = (uint)(bFirst & 0x3F);
            if (uiChunkStreamId < 2)
            {
                int iIdSize = (int)uiChunkStreamId + 1;
                if (iPos + iIdSize > iUsed)
                    return -1;
                uiChunkStreamId = 64 + buffer.GetUInt32At(iPos, iIdSize, false);
                iPos += iIdSize;
            }

            // A chunk stream seen for the first time starts from zero, as the message classes
            // write format 1 headers (timestamp as delta, no message stream id) on new streams too.
            ChunkStreamState state;
            if (!m_chunkStreams.TryGetValue(uiChunkStreamId, out state))
                state = new ChunkStreamState();

            // Message header: format 0 has timestamp, length, type and the little-endian message
            // stream id (11 bytes); format 1 a timestamp delta, length and type (7); format 2 the
            // delta alone (3); format 3 nothing.
            int iHeaderSize = (iFormat == 0) ? 11 : (iFormat == 1) ? 7 : (iFormat == 2) ? 3 : 0;
            if (iPos + iHeaderSize > iUsed)
                return -1;

            uint uiTimeField = 0;
            uint uiMsgSize = state.m_uiMsgSize;
            RtmpMessage.eMsgType msgType = state.m_MsgType;
            uint uiMsgTarget = state.m_uiMsgTarget;

            if (iFormat <= 2)
                uiTimeField = buffer.GetUInt32At(iPos, 3, true);
            if (iFormat <= 1)
            {
                uiMsgSize = buffer.GetUInt32At(iPos + 3, 3, true);
                msgType = (RtmpMessage.eMsgType)buffer.GetByteAt(iPos + 6);
            }
            if (iFormat == 0)
                uiMsgTarget = buffer.GetUInt32At(iPos + 7, 4, false);
            iPos += iHeaderSize;

            // A time field of 0xFFFFFF means the real value follows in 4 bytes; format 3 chunks
            // repeat those 4 bytes when the header they continue had them.
            bool bExtended = (iFormat == 3) ? state.m_bExtendedTimestamp : (uiTimeField == 0xFFFFFF);
            if (bExtended)
            {
                if (iPos + 4 > iUsed)
                    return -1;
                uiTimeField = buffer.GetUInt32At(iPos, 4, true);
                iPos += 4;
            }

            if (!RtmpMessage.IsValidMsgType(msgType))
            {
                m_strTrippedError = String.Format("Message type {0} on chunk stream {1} is not valid.", (int)msgType, uiChunkStreamId);
                return -1;
            }

            // A format 3 chunk continues the message in progress; every other chunk starts a new
            // message, dropping one left unfinished.
            RtmpParserPendingMessage pending = state.m_pending;
            bool bNewMessage = (iFormat != 3 || pending == null);
            uint uiLeft = bNewMessage ? uiMsgSize : pending.MsgSize - (uint)pending.m_buffer.GetUsedLength();
            int iChunkBytes = (int)Math.Min(uiLeft, m_conn.ChunkSize);
            if (iPos + iChunkBytes > iUsed)
                return -1;

            // The chunk is whole: keep its header.
            if (bNewMessage)
            {
                if (pending != null)
                    pending.Dispose();

                // Format 0 carries the absolute time, which also serves as the delta of format 3
                // chunks that follow it; formats 1 and 2 carry a delta; a format 3 chunk that
                // starts a message repeats the last delta.
                if (iFormat == 0)
                {
                    state.m_uiTimestamp = uiTimeField;
                    state.m_uiTimestampDelta = uiTimeField;
                }
                else if (iFormat != 3)
                {
                    state.m_uiTimestampDelta = uiTimeField;
                    state.m_uiTimestamp += uiTimeField;
                }
                else
                {
                    state.m_uiTimestamp += state.m_uiTimestampDelta;
                }

                pending = new RtmpParserPendingMessage(uiChunkStreamId, state.m_uiTimestamp, msgType, uiMsgSize, uiMsgTarget);
                state.m_pending = pending;
            }
            state.m_uiMsgSize = uiMsgSize;
            state.m_MsgType = msgType;
            state.m_uiMsgTarget = uiMsgTarget;
            state.m_bExtendedTimestamp = bExtended;
            m_chunkStreams[uiChunkStreamId] = state;

            pending.Append(buffer, (uint)iPos, (uint)iChunkBytes);
            iPos += iChunkBytes;

            if (pending.IsComplete())
            {
                msgComplete = _buildMessage(uiChunkStreamId, pending.Timestamp, msgType, pending.MsgTarget, pending.m_buffer);
                pending.Dispose();
                state.m_pending = null;
            }

            return iPos;
        }

        /// <summary>
        /// Makes the typed message for a payload. A type without its own class, or a payload that
        /// does not decode, gives an RtmpMessage_Raw that holds the payload.
        /// </summary>
        private static RtmpMessage _buildMessage(uint uiAmfStreamId, uint uiTimestamp, RtmpMessage.eMsgType msgType, uint uiMsgTarget, WrappedByteArray payload)
        {
            RtmpMessage msg = null;
            uint uiSize = (uint)payload.GetUsedLength();

            try
            {
                switch (msgType)
                {
                    case RtmpMessage.eMsgType.SetChunkSize:
                        if (uiSize >= RtmpMessage_SetChunkSize.ExpectedPayloadSize)
                        {
                            RtmpMessage_SetChunkSize msgChunkSize = new RtmpMessage_SetChunkSize(uiAmfStreamId, uiTimestamp, uiMsgTarget);
                            msgChunkSize.ReadParameters(payload);
                            msg = msgChunkSize;
                        }
                        break;

                    case RtmpMessage.eMsgType.DataAck:
                        if (uiSize >= RtmpMessage_DataAck.ExpectedPayloadSize)
                        {
                            RtmpMessage_DataAck msgDataAck = new RtmpMessage_DataAck(uiAmfStreamId, uiTimestamp, uiMsgTarget);
                            msgDataAck.ReadParameters(payload);
                            msg = msgDataAck;
                        }
                        break;

                    case RtmpMessage.eMsgType.Control:
                        RtmpMessage_Control msgControl = new RtmpMessage_Control(uiAmfStreamId, uiTimestamp, uiMsgTarget);
                        msgControl.ReadParameters(payload);
                        msg = msgControl;
                        break;

                    case RtmpMessage.eMsgType.WindowAckSize:
                        if (uiSize >= RtmpMessage_WindowAckSize.ExpectedPayloadSize)
                        {
                            RtmpMessage_WindowAckSize msgWindowAckSize = new RtmpMessage_WindowAckSize(uiAmfStreamId, uiTimestamp, uiMsgTarget);
                            msgWindowAckSize.ReadParameters(payload);
                            msg = msgWindowAckSize;
                        }
                        break;

                    case RtmpMessage.eMsgType.SetPeerBW:
                        if (uiSize >= RtmpMessage_SetPeerBW.ExpectedPayloadSize)
                        {
                            RtmpMessage_SetPeerBW msgSetPeerBW = new RtmpMessage_SetPeerBW(uiAmfStreamId, uiTimestamp, uiMsgTarget);
                            msgSetPeerBW.ReadParameters(payload);
                            msg = msgSetPeerBW;
                        }
                        break;

                    case RtmpMessage.eMsgType.AudioData:
                        RtmpMessage_AudioData msgAudio = new RtmpMessage_AudioData(uiAmfStreamId, uiTimestamp, uiMsgTarget);
                        msgAudio.SetData(payload);
                        msg = msgAudio;
                        break;

                    case RtmpMessage.eMsgType.VideoData:
                        RtmpMessage_VideoData msgVideo = new RtmpMessage_VideoData(uiAmfStreamId, uiTimestamp, uiMsgTarget);
                        msgVideo.SetData(payload);
                        msg = msgVideo;
                        break;

                    case RtmpMessage.eMsgType.MetaData_AMF0:
                        RtmpMessage_MetaDataAmf0 msgMetaData = new RtmpMessage_MetaDataAmf0(uiAmfStreamId, uiTimestamp, uiMsgTarget);
                        ReadParameters(msgMetaData.Parameters, payload, 0, RtmpParameter.eAmfDataType.Null, 0);
                        msg = msgMetaData;
                        break;

                    case RtmpMessage.eMsgType.Command_AMF0:
                        RtmpMessage_CommandAmf0 msgCommand = new RtmpMessage_CommandAmf0(uiAmfStreamId, uiTimestamp, uiMsgTarget);
                        ReadParameters(msgCommand.Parameters, payload, 0, RtmpParameter.eAmfDataType.Null, 0);
                        msg = msgCommand;
                        break;
                }
            }
            catch (Exception)
            {
                msg = null;
            }

            if (msg == null)
            {
                RtmpMessage_Raw msgRaw = new RtmpMessage_Raw(uiAmfStreamId, uiTimestamp, msgType, uiMsgTarget);
                msgRaw.SetPayload(payload);
                msg = msgRaw;
            }

            return msg;
        }

        #endregion

        #region Aggregate

        /// <summary>
        /// Splits an aggregate payload into its messages and adds them to list. Each sub-message
        /// is an 11-byte header as in an FLV tag (type, 24-bit size, 24-bit timestamp, timestamp
        /// extension byte, 24-bit stream id), its body, and a 4-byte back pointer holding 11 plus
        /// the body size. False when the payload does not split that way.
        /// </summary>
        public bool ProcessAggregate(RtmpMessage_Raw msgAggregate, RtmpMessageList list)
        {
            byte[] payload = msgAggregate.Payload;
            if (payload == null)
                return false;

            RtmpConnection.eBehaviourFlags flags = m_conn.BehaviourFlags;
            bool bAdjustTarget = (flags & RtmpConnection.eBehaviourFlags.AutoAdjustAggregatedMediaMsgTarget) == RtmpConnection.eBehaviourFlags.AutoAdjustAggregatedMediaMsgTarget;
            bool bAdjustTimestamps = (flags & RtmpConnection.eBehaviourFlags.AutoAdjustAggregatedMediaTimestamps) == RtmpConnection.eBehaviourFlags.AutoAdjustAggregatedMediaTimestamps;

            WrappedByteArray wrapped = new WrappedByteArray(payload);
            uint uiFirstTimestamp = 0;
            int iPos = 0;

            while (iPos < payload.Length)
            {
                if (iPos + 11 > payload.Length)
                    return false;

                RtmpMessage.eMsgType msgType = (RtmpMessage.eMsgType)payload[iPos];
                int iSize = (int)wrapped.GetUInt32At(iPos + 1, 3, true);
                uint uiTimestamp = wrapped.GetUInt32At(iPos + 4, 3, true) | ((uint)payload[iPos + 7] << 24);
                uint uiMsgTarget = wrapped.GetUInt32At(iPos + 8, 3, true);

                if (!RtmpMessage.IsValidMsgType(msgType) || iPos + 11 + iSize + 4 > payload.Length ||
                    wrapped.GetUInt32At(iPos + 11 + iSize, 4, true) != 11 + iSize)
                    return false;

                // Adjusted, the sub-messages keep their distances from the first one but start at
                // the aggregate's own timestamp, and go to the aggregate's own target.
                if (iPos == 0)
                    uiFirstTimestamp = uiTimestamp;
                if (bAdjustTimestamps)
                    uiTimestamp = msgAggregate.Timestamp + (uiTimestamp - uiFirstTimestamp);
                if (bAdjustTarget)
                    uiMsgTarget = msgAggregate.MsgTarget;

                WrappedByteArray body = new WrappedByteArray(iSize);
                body.AddBuffer(payload, iPos + 11, iSize);
                list.Add(_buildMessage(msgAggregate.AmfStreamId, uiTimestamp, msgType, uiMsgTarget, body));
                body.Dispose();

                iPos += 11 + iSize + 4;
            }

            return true;
        }

        #endregion

        #region AMF0

        /// <summary>
        /// The AMF0 decoder: reads values from iOffset into list and returns the offset after
        /// them. At top level (containerType Null) unlabelled values are read to the end of the
        /// buffer; inside an Object or EcmaArray labelled members are read up to the end marker
        /// (an empty label, then 9); inside a StrictArray uiCount unlabelled values are read.
        /// Throws ApplicationException for a marker that has no parameter class.
        /// </summary>
        internal static int ReadParameters(RtmpParameterList list, WrappedByteArray buffer, int iOffset, RtmpParameter.eAmfDataType containerType, uint uiCount)
        {
            bool bLabelled = (containerType == RtmpParameter.eAmfDataType.Object || containerType == RtmpParameter.eAmfDataType.EcmaArray);

            for (uint uiRead = 0; ; uiRead++)
            {
                if (containerType == RtmpParameter.eAmfDataType.StrictArray ? (uiRead == uiCount) :
                    (containerType == RtmpParameter.eAmfDataType.Null && iOffset >= buffer.GetUsedLength()))
                    break;

                string strLabel = null;
                if (bLabelled)
                {
                    strLabel = _readString(buffer, ref iOffset);
                    if (strLabel.Length == 0 && buffer.GetByteAt(iOffset) == (byte)RtmpParameter.eAmfDataType.ObjectEnd)
                    {
                        iOffset++;
                        break;
                    }
                }

                byte bMarker = buffer.GetByteAt(iOffset++);
                RtmpParameter param;
                switch ((RtmpParameter.eAmfDataType)bMarker)
                {
                    case RtmpParameter.eAmfDataType.Number:
                        param = new RtmpParameter_Number(strLabel, _readDouble(buffer, iOffset));
                        iOffset += 8;
                        break;

                    case RtmpParameter.eAmfDataType.Boolean:
                        param = new RtmpParameter_Boolean(strLabel, buffer.GetByteAt(iOffset++) != 0);
                        break;

                    case RtmpParameter.eAmfDataType.CharString:
                        param = new RtmpParameter_String(strLabel, _readString(buffer, ref iOffset));
                        break;

                    case RtmpParameter.eAmfDataType.Object:
                        RtmpParameter_Object obj = new RtmpParameter_Object(strLabel);
                        iOffset = ReadParameters(obj.Parameters, buffer, iOffset, RtmpParameter.eAmfDataType.Object, 0);
                        param = obj;
                        break;

                    case RtmpParameter.eAmfDataType.Null:
                        param = new RtmpParameter_Null(strLabel);
                        break;

                    case RtmpParameter.eAmfDataType.Undefined:
                        param = new RtmpParameter_Undefined(strLabel);
                        break;

                    case RtmpParameter.eAmfDataType.EcmaArray:
                        // Only a count of 0 in front of members marks the array as uncounted.
                        RtmpParameter_EcmaArray ecmaArray = new RtmpParameter_EcmaArray(strLabel);
                        uint uiAssociativeCount = buffer.GetUInt32At(iOffset, 4, true);
                        iOffset = ReadParameters(ecmaArray.Parameters, buffer, iOffset + 4, RtmpParameter.eAmfDataType.EcmaArray, 0);
                        ecmaArray.m_bHasAssociativeCount = (uiAssociativeCount != 0 || ecmaArray.Parameters.Count == 0);
                        param = ecmaArray;
                        break;

                    case RtmpParameter.eAmfDataType.StrictArray:
                        RtmpParameter_StrictArray strictArray = new RtmpParameter_StrictArray(strLabel);
                        uint uiElements = buffer.GetUInt32At(iOffset, 4, true);
                        iOffset = ReadParameters(strictArray.Parameters, buffer, iOffset + 4, RtmpParameter.eAmfDataType.StrictArray, uiElements);
                        param = strictArray;
                        break;

                    case RtmpParameter.eAmfDataType.Date:
                        // Milliseconds since 1970-01-01 00:00 as a double, then a 2-byte time zone.
                        long lTicks = (long)(_readDouble(buffer, iOffset) * TimeSpan.TicksPerMillisecond);
                        UInt16 wTimeZone = (UInt16)buffer.GetUInt32At(iOffset + 8, 2, true);
                        param = new RtmpParameter_Date(strLabel, new DateTime(1970, 1, 1, 0, 0, 0).AddTicks(lTicks), wTimeZone);
                        iOffset += 10;
                        break;

                    default:
                        throw new ApplicationException(String.Format("AMF0 type {0} at offset {1} is not supported.", bMarker, iOffset - 1));
                }

                list.Add(param);
            }

            return iOffset;
        }

        private static double _readDouble(WrappedByteArray buffer, int iOffset)
        {
            byte[] bytes = new byte[8];
            buffer.GetBytesAt(bytes, (uint)iOffset, 8);
            Array.Reverse(bytes);
            return BitConverter.ToDouble(bytes, 0);
        }

        /// <summary>
        /// Reads an AMF0 short string (2-byte length, UTF-8 bytes) and moves iOffset past it.
        /// </summary>
        private static string _readString(WrappedByteArray buffer, ref int iOffset)
        {
            int iLength = (int)buffer.GetUInt32At(iOffset, WrappedByteArray.kSizeOf_UInt16, true);
            byte[] bytes = new byte[iLength];
            buffer.GetBytesAt(bytes, (uint)(iOffset + 2), (uint)iLength);
            iOffset += 2 + iLength;
            return Encoding.UTF8.GetString(bytes);
        }

        #endregion
    }
}
