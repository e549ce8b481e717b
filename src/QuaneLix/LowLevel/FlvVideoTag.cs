/*
 * Models an FLV video tag: a header byte with the frame type in its high nibble and the codec ID
 * in its low nibble, then for AVC a packet-type byte and a 24-bit composition time, then the
 * payload. A tag is filled either from a file buffer through _readTagBody, which moves the shared
 * file position past what it consumes, or from an in-memory message through SetHeaderAndPayload.
 * Only the bytes after these header fields are kept in m_payloadBuffer. _writeTagBody and
 * GetRawVideoBlock rebuild the header from the stored fields, and DataSize counts it back in.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;

namespace QuaneLix.LowLevel 
{
    /// <summary>
    /// Represents a single FLV VideoTag.
    /// </summary>
    public class FlvVideoTag : FlvTagBase
    {
        //----------------------------------------

        #region Enumerations

        public enum eFrameType : int
        {
            KeyFrame = 1,
            InterFrame = 2,
            DisposableFrame = 3,
            GeneratedFrame = 4,
            VideoInfo = 5,
        }

        /// <summary>
        /// Values match the low nibble of the header byte, and casting keeps any nibble, so a tag
        /// can hold a codec value that has no named member.
        /// </summary>
        public enum eCodec : int
        {
            Sorenson = 2,
            ScreenVideo = 3,
            On2VP6 = 4,
            On2VP6Alpha = 5,
            ScreenVideo2 = 6,
            AVC = 7
        }

        /// <summary>
        /// _readTagBody sets NotSet for tags that are not AVC; the other values come from the AVC
        /// packet-type byte.
        /// </summary>
        public enum eAVCType : int
        {
            NotSet = -1,
            SequenceHeader = 0,
            NALU = 1,
            EndOfSequence = 2
        }

        #endregion 

        //----------------------------------------

        #region Member vars

        private eFrameType m_FrameType;
        private eCodec m_Codec;
        private eAVCType m_AVCType;
        /// <summary>
        /// Only the low three bytes of this value are ever written out.
        /// </summary>
        private uint m_uiCompositionTime;

        #endregion

        //----------------------------------------
        
        #region Constructors

        public FlvVideoTag()
        {
        }

        /// <summary>
        /// Builds the tag from the payload of a video message, which starts with the video tag
        /// header.
        /// </summary>
        public FlvVideoTag(uint uiTimestamp, uint uiStreamId, byte[] buffer, int iBufferLength)
        {
            m_uiTimestamp = uiTimestamp;
            m_uiStreamId = uiStreamId;
            SetHeaderAndPayload(buffer, iBufferLength);
        }

        #endregion

        //----------------------------------------

        #region Properties

        public bool IsKeyframe
        {
            get { return m_FrameType == FlvVideoTag.eFrameType.KeyFrame; }
        }

        public override uint DataSize
        {
            get
            {
                // Unless the tag is flagged zero-size, the count matches what _writeTagBody emits.
                // An AVC tag with 100 payload bytes reports 105 (header byte, packet type and
                // three composition-time bytes), and any other codec reports 101.
                if (m_bZeroDataSizeTag)
                    return 0;

                // Include one byte header.

                if (m_Codec == FlvVideoTag.eCodec.AVC)
                    return (uint)this.m_payloadBuffer.Length + 5;

                return (uint)this.m_payloadBuffer.Length + 1;
            }
        }

        public override bool IsVideo
        {
            get { return true; }
        }

        #endregion

        //----------------------------------------

        #region Methods

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("Video Tag StreamId={0} Timestamp={1} FrameType={2} Codec={3}",
                m_uiStreamId, m_uiTimestamp, m_FrameType, m_Codec);

            if (m_Codec == FlvVideoTag.eCodec.AVC)
            {
                sb.AppendFormat(" AVCType={0}", m_AVCType);

                // A zero composition time is left out of the text.
                if (0 != m_uiCompositionTime)
                    sb.AppendFormat(" CompTime={0}", m_uiCompositionTime);
            }

            sb.AppendFormat(" Payload={0}", m_payloadBuffer.Length);

            return sb.ToString();
        }

        /// <summary>
        /// Reads the header fields at *puiFilePos and advances the position past every byte it
        /// consumes, including the payload. Returns false when uiDataSize is zero. For AVC it also
        /// returns false when fewer than four bytes follow the header byte, and by then the
        /// position has already moved past that byte.
        /// </summary>
        unsafe protected override bool _readTagBody(ForwardFileBuffer ffb, uint* puiFilePos, uint uiDataSize)
        {
            // Byte: (frame type: 4 bits ) (CODEC_ID: 4 bits)

            if (uiDataSize < 1)
                return false;

            // Example: an AVC tag with uiDataSize 10 leaves 9 here, then 8 after the packet type
            // and 5 after the composition time.
            uint uiPayloadLength = uiDataSize - 1;  // Remove header byte.

            byte b = ffb.ByteAt(*puiFilePos);
            *puiFilePos += 1;

            {
                // Shifting by four takes the high nibble, so header byte 0x17 gives frame type 1
                // (KeyFrame) and codec 7 (AVC).
                m_FrameType = (eFrameType)(b >> 4);

                uint uiCODEC_ID = (uint)(b & 0x0F);

                m_Codec = (eCodec)uiCODEC_ID;

                m_AVCType = FlvVideoTag.eAVCType.NotSet;

                /*
                 * If the CODEC_ID value is 7 (AVC), the AVCPacketType field is present
                 */
                if (m_Codec == FlvVideoTag.eCodec.AVC)
                {
                    // AVCPacketType and Composition Time take 4 bytes.
                    if (uiPayloadLength < 4)
                        return false;

                    // AVCPacketType
                    m_AVCType = (FlvVideoTag.eAVCType)ffb.ByteAt(*puiFilePos);
                    *puiFilePos += 1;

                    uiPayloadLength -= 1;

                    // Both branches read the three composition-time bytes, so every AVC packet
                    // type moves the position four bytes past the header byte.
                    if (m_AVCType == FlvVideoTag.eAVCType.NALU)
                    {
                        // AVCType 1 has Composition Time.
                        this.m_uiCompositionTime = Module1._readUInt24(ffb, *puiFilePos);
                        *puiFilePos += 3;
                        uiPayloadLength -= 3;
                    }
                    else
                    {
                        this.m_uiCompositionTime = Module1._readUInt24(ffb, *puiFilePos);
                        *puiFilePos += 3;
                        uiPayloadLength -= 3;
                    }
                }

                // Copy tag-payload.
                Byte[] payload = new Byte[uiPayloadLength];
                base.m_payloadBuffer = payload;

                ffb.GetBytes(payload, *puiFilePos, (int)uiPayloadLength);

                *puiFilePos += uiPayloadLength;
            }

            return true;
        }

        // Construct tag-data (the payload) into a buffer. 
        // (The payload doesn't include the FLV tag-header (11 bytes)
        protected override void _writeTagBody(WrappedByteArray wrappedBuffer)
        {
            // Writes the same layout that _readTagBody parses, so the bytes added here agree with
            // DataSize.
            byte bits = _getVideoBits();
            wrappedBuffer.AddByte(bits);

            if (m_Codec == FlvVideoTag.eCodec.AVC)
            {
                wrappedBuffer.AddByte((byte)m_AVCType);

                // The composition time goes out as three bytes, most significant first.
                wrappedBuffer.AddByte((byte)((m_uiCompositionTime >> 16) & 0xFF)); // High
                wrappedBuffer.AddByte((byte)((m_uiCompositionTime >> 8) & 0xFF));
                wrappedBuffer.AddByte((byte)((m_uiCompositionTime >> 0) & 0xFF)); // Low
            }

            wrappedBuffer.AddBuffer(this.m_payloadBuffer);
        }

        /// <summary>
        /// Parses the header starting at buffer[0] and copies the rest into m_payloadBuffer, using
        /// only the first iBufferLength bytes of buffer. For AVC, the header counts as five bytes
        /// once at least five bytes are present, and as two otherwise. With five or more bytes, the
        /// composition time is read from bytes 2 to 4 for NALU packets and set to zero for every
        /// other packet type.
        /// </summary>
        public void SetHeaderAndPayload(byte[] buffer, int iBufferLength)
        {
            int iHeaderLength = 1;

            // Byte: (frame type: 4 bits ) (CODEC_ID: 4 bits)

            Debug.Assert(iBufferLength > 0);

            unsafe
            {
                byte b = buffer[0];

                m_FrameType = (eFrameType)(b >> 4);

                uint uiCODEC_ID = (uint)(b & 0x0F);

                m_Codec = (eCodec)uiCODEC_ID;

                /*
                 * If the CODEC_ID value is 7 (AVC), the AVCPacketType field is present
                 */
                if (m_Codec == FlvVideoTag.eCodec.AVC)
                {
                    // AVCPacketType
                    m_AVCType = (FlvVideoTag.eAVCType)buffer[1];
                    iHeaderLength = 2;

                    if (iBufferLength >= 5)
                    {
                        if (m_AVCType == FlvVideoTag.eAVCType.NALU)
                        {
                            // AVCType 1 has Composition Time.
                            this.m_uiCompositionTime = Module1._readUInt24(buffer, 2);
                            iHeaderLength = 5;
                        }
                        else
                        {
                            this.m_uiCompositionTime = 0;
                            iHeaderLength = 5;
                        }
                    }
                }
            }

            // Example: a 20-byte AVC NALU buffer gives a 15-byte payload. A buffer no longer than
            // its header gives an empty payload, never a null one.
            if (iBufferLength > iHeaderLength)
            {
                int tagPayloadLength = iBufferLength - iHeaderLength;

                // Copy tag-payload.
                Byte[] payload = new Byte[tagPayloadLength];
                base.m_payloadBuffer = payload;

                Array.Copy(buffer, iHeaderLength, payload, 0, tagPayloadLength);
            }
            else
            {
                // A video tag can have zero payload.
                base.m_payloadBuffer = new Byte [0];
            }
        }

        /// <summary>
        /// Retrieve all bytes required to send this tag as a FLV tag.
        /// </summary>
        /// <returns></returns>
        public byte[] GetRawVideoBlock()
        {
            // A capacity of the payload plus five covers the largest header, and the bytes are
            // laid out as in _writeTagBody.
            WrappedByteArray w = new WrappedByteArray(m_payloadBuffer.Length + 5);

            byte bits = _getVideoBits();
            w.AddByte(bits);

            if (m_Codec == FlvVideoTag.eCodec.AVC)
            {
                w.AddByte((byte)m_AVCType);
                w.AddUInt32(m_uiCompositionTime, 3, true);
            }

            w.AddBuffer(this.m_payloadBuffer);
            return w.GetTightBuffer(true);
        }

        private void _setVideoBits(byte VideoBit)
        {
            // Does the reverse of _getVideoBits: the high nibble becomes the frame type and the
            // low nibble the codec.
            m_FrameType = (FlvVideoTag.eFrameType)(VideoBit >> 4);
            m_Codec = (eCodec)(VideoBit & 0x0F);
        }

        private byte _getVideoBits()
        {
            // Each field is masked to four bits before packing, so frame type 1 and codec 7 give
            // 0x17.
            byte frameTypeBits = Convert.ToByte(((int)m_FrameType & 0x0F) << 4);
            byte codecBits = Convert.ToByte((int)m_Codec & 0x0F);
            return (byte)(codecBits | frameTypeBits);
        }

        #endregion 
    }
}
