/*
 * Represents one FLV audio tag as three parts: a header byte packing sound format, rate, sample
 * size and channel type; an extra packet-type byte for AAC only; and the remaining bytes kept as
 * the payload. A tag is filled either by _readTagBody, which FlvTagBase.FactoryConstructor calls
 * while walking a file buffer, or by SetHeaderAndPayload from a raw audio block. _writeTagBody and
 * GetRawAudioBlock emit the same header-then-payload bytes back. All paths share
 * m_bZeroDataSizeTag: when it is set, format and packet type are NotSet, DataSize is 0, ToString
 * prints EMPTY-DATA-TAG and both writers emit no header.
 */
using System;
using System.Text;


namespace QuaneLix.LowLevel
{
    public class FlvAudioTag : FlvTagBase
    {
        #region eSoundFormat, eSoundRate, eSoundSize, eSoundType, eAACPacketType

        /// <summary>
        /// Values match the four-bit format field unpacked by _setAudioBits; NotSet marks an empty
        /// tag and is only assigned together with m_bZeroDataSizeTag.
        /// </summary>
        private enum eSoundFormat
        {
            NotSet = -1,
            DeviceSpecificSound = 15,	// Not in RTMP Specification (Not that anyone cares)
            MP3_8kHz = 14,
            Speex = 11,
            AAC = 10,
            reserved = 9,
            G711MuLawLogarithmicPCM = 8,
            G711ALawLogarithmicPCM = 7,
            Nellymoser = 6,
            Nellymoser_8kHzmono = 5,
            Nellymoser_16kHzmono = 4,
            LinearPCMLittleEndian = 3,
            MP3 = 2,
            ADPCM = 1,
            LinearPCMPLatofrmEndian = 0
        }
        /// <summary>
        /// Two-bit rate field; _readTagBody accepts an AAC tag only when this is _44kH.
        /// </summary>
        private enum eSoundRate
        {
            _44kH = 3,
            _22kH = 2,
            _11kH = 1,
            _5_5kH = 0
        }
        private enum eSoundSize
        {
            _16bit = 1,
            _8bit = 0
        }
        /// <summary>
        /// One-bit channel field; _readTagBody rejects AAC tags that are not Stereo.
        /// </summary>
        private enum eSoundType
        {
            Stereo = 1,
            Mono = 0
        }

        /// <summary>
        /// Comes from the byte after the audio header, and only for AAC; NotSet means no such byte
        /// was read.
        /// </summary>
        private enum eAACPacketType
        {
            NotSet = -1,
            Raw = 1,
            MonoSequenceHeader = 0
        }
        #endregion

        /// <summary>
        /// These four are set together by _setAudioBits and packed back by _getAudioBits.
        /// </summary>
        eSoundFormat m_soundFormat;
        eSoundRate m_soundRate;
        eSoundSize m_soundSize;
        eSoundType m_soundType;
        /// <summary>
        /// Meaningful only when m_soundFormat is AAC; otherwise it stays NotSet.
        /// </summary>
        eAACPacketType m_aacPacketType;

        /// <summary>
        /// Counts the body bytes that ToBuffer announces in the tag header. Example: an AAC tag
        /// with a 100-byte payload gives 102, an MP3 tag with the same payload 101, and an empty
        /// tag 0.
        /// </summary>
        public override UInt32 DataSize
        {
            get
            {
                UInt32 data_size = 0;
                if (m_bZeroDataSizeTag == false)
                {
                    // + 1 indicates the audio sound type value.
                    data_size = Convert.ToUInt32(m_payloadBuffer.Length + 1);
                    if (m_soundFormat == eSoundFormat.AAC)
                    {
                        // + 1 For the eAACPacketType value
                        data_size += 1;
                    }
                }
                return data_size;
            }
        }


        /// <summary>
        /// Leaves every field at its default; FactoryConstructor fills the tag through _readTagBody
        /// right after creating it.
        /// </summary>
        public FlvAudioTag()
        {
        }

        /// <summary>
        /// Builds the tag from the payload of an audio message, which starts with the audio tag
        /// header.
        /// </summary>
        public FlvAudioTag(uint uiTimestamp, uint uiStreamId, byte[] buffer, int iBufferLength)
        {
            m_uiTimestamp = uiTimestamp;
            m_uiStreamId = uiStreamId;
            // May throw ArgumentOutOfRangeException for a bad length or a one-byte AAC block.
            SetHeaderAndPayload(buffer, iBufferLength);
        }

        public override bool IsAudio
        {
            get { return true; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Audio Tag StreamId={0} Timestamp={1}", m_uiStreamId, m_uiTimestamp);

            if (m_bZeroDataSizeTag)
            {
                sb.Append(" EMPTY-DATA-TAG");
            }
            else
            {
                sb.AppendFormat(" Format={0} Rate={1} Size={2} Type={3}", m_soundFormat, m_soundRate, m_soundSize, m_soundType);

                if (m_soundFormat == eSoundFormat.AAC)
                    sb.AppendFormat(" AACPacket={0}", m_aacPacketType);
                sb.AppendFormat(" Payload={0}", m_payloadBuffer.Length);
            }
            return sb.ToString();
        }



        /// <summary>
        /// Reads a body of uiDataSize bytes at *puiFilePos and advances the position past what it
        /// consumed. It returns false for an AAC header that is not 44 kHz stereo, or one with no
        /// room for the packet-type byte. In that case the position stays just after the bytes
        /// already read and no payload is loaded.
        /// </summary>
        unsafe protected override bool _readTagBody(ForwardFileBuffer ffb, UInt32* puiFilePos, UInt32 uiDataSize)
        {
            bool bContinue = true;

            if (uiDataSize == 0)
            {
                m_bZeroDataSizeTag = true;
                m_soundFormat = eSoundFormat.NotSet;
                m_aacPacketType = eAACPacketType.NotSet;
                m_payloadBuffer = new byte[0];
            }
            else
            {
                m_bZeroDataSizeTag = false;
                // The zero case is handled above, so this cannot wrap; one byte goes to the audio
                // header.
                UInt32 uiRemainingDataSize = uiDataSize - 1;


                // Tag.AudioBit
                _setAudioBits(ffb.ByteAt(*puiFilePos));
                *puiFilePos += 1;



                // Tag.AAC Specific Data
                m_aacPacketType = eAACPacketType.NotSet;
                if (m_soundFormat == eSoundFormat.AAC)
                {
                    // Shouldn't be any other setting, then what is actually required by AAC.
                    if (m_soundRate != eSoundRate._44kH || m_soundType != eSoundType.Stereo)
                    {
                        bContinue = false;
                    }
                    else if (uiRemainingDataSize == 0)
                    {
                        // No room left for the eAACPacketType value.
                        bContinue = false;
                    }
                    else
                    {
                        // Cast without a range check, so any byte value is kept and written back
                        // unchanged.
                        m_aacPacketType = (eAACPacketType)ffb.ByteAt(*puiFilePos);
                        *puiFilePos += 1;

                        // Example: uiDataSize 10 for AAC leaves 8 payload bytes after the header
                        // and packet-type bytes.
                        uiRemainingDataSize--;
                    }
                }

                if (bContinue)
                {
                    // Tag.AudioData
                    byte[] buffer = new byte[uiRemainingDataSize];
                    m_payloadBuffer = buffer;
                    // On success the position ends exactly uiDataSize bytes past where the body
                    // began.
                    ffb.GetBytes(buffer, *puiFilePos, Convert.ToInt32(uiRemainingDataSize));
                    *puiFilePos += uiRemainingDataSize;
                }
            }

            return bContinue;
        }

        /// <summary>
        /// Writes the same bytes that DataSize counts, in the order _readTagBody reads them; an
        /// empty tag writes nothing.
        /// </summary>
        protected override void _writeTagBody(WrappedByteArray wrappedBuffer)
        {
            if (m_bZeroDataSizeTag == false)
            {
                wrappedBuffer.AddByte(_getAudioBits());

                if (m_soundFormat == eSoundFormat.AAC)
                {
                    wrappedBuffer.AddByte((byte)m_aacPacketType);
                }

                wrappedBuffer.AddBuffer(m_payloadBuffer);
            }
        }

        #region SetHeaderAndPayload and GetRawAudioBlock

        /// <summary>
        /// This method causes the object to be initialised from the RAW audio data, which includes the audio tag header.
        /// </summary>
        public void SetHeaderAndPayload(byte[] buffer, int iBufferLength)
        {
            // A null buffer is accepted only when iBufferLength is 0; a negative length, or one
            // larger than the array, throws.
            if (iBufferLength < 0 || (iBufferLength > 0 && (buffer == null || iBufferLength > buffer.Length)))
            {
                throw new ArgumentOutOfRangeException("iBufferLength");
            }

            // Cracking the buffer header:
            int srcBufPos = 0;
            {
                if (iBufferLength == 0)
                {
                    m_soundFormat = eSoundFormat.NotSet;
                    m_aacPacketType = eAACPacketType.NotSet;
                    m_bZeroDataSizeTag = true;
                }
                else
                {
                    // Example: 0xAF, 0x01 and then three bytes parse as AAC, _44kH, _16bit,
                    // Stereo, packet type Raw, with a 3-byte payload. Unlike _readTagBody, no rate
                    // or channel check is made here.
                    _setAudioBits(buffer[0]);
                    srcBufPos = 1;

                    m_aacPacketType = eAACPacketType.NotSet;
                    if (m_soundFormat == eSoundFormat.AAC)
                    {
                        // An AAC block of only one byte has no packet type, so it is rejected.
                        if (srcBufPos >= iBufferLength)
                        {
                            throw new ArgumentOutOfRangeException("iBufferLength");
                        }
                        m_aacPacketType = (eAACPacketType)buffer[srcBufPos];
                        srcBufPos++;
                    }

                    m_bZeroDataSizeTag = false;
                }
            }

            // Copy the payload into this object:
            {
                // For an empty tag srcBufPos stays 0, so the payload becomes an empty array, never
                // null.
                int iPayloadLength = iBufferLength - srcBufPos;
                byte[] payload = new byte[iPayloadLength];
                m_payloadBuffer = payload;
                if (payload.Length > 0)
                {
                    Array.Copy(buffer, srcBufPos, payload, 0, iPayloadLength);
                }
            }
        }

        /// <summary>
        /// Produces the input format of SetHeaderAndPayload, so the two round-trip; an empty tag
        /// yields a zero-length array.
        /// </summary>
        public byte[] GetRawAudioBlock()
        {
            byte[] blockBuffer;
            if (m_bZeroDataSizeTag)
            {
                blockBuffer = new byte[0];
            }
            else
            {
                // Five bytes of headroom cover the one or two header bytes.
                WrappedByteArray wba = new WrappedByteArray(m_payloadBuffer.Length + 5);
                wba.AddByte(_getAudioBits());
                if (m_soundFormat == eSoundFormat.AAC)
                {
                    wba.AddByte((byte)m_aacPacketType);
                }
                wba.AddBuffer(m_payloadBuffer);

                blockBuffer = wba.GetTightBuffer(true);
            }

            return blockBuffer;
        }

        /// <summary>
        /// Bits 7-4 hold the format, 3-2 the rate, 1 the size and 0 the channel type. Example: 0xAF
        /// gives format 10 (AAC), rate 3 (_44kH), size 1 (_16bit) and type 1 (Stereo).
        /// </summary>
        void _setAudioBits(byte AudioBit)
        {
            m_soundFormat = (eSoundFormat)(AudioBit >> 4);
            m_soundRate = (eSoundRate)((AudioBit >> 2) & 0x3);
            m_soundSize = (eSoundSize)((AudioBit >> 1) & 0x1);
            m_soundType = (eSoundType)(AudioBit & 0x1);
        }

        /// <summary>
        /// Inverse of _setAudioBits: each field is masked to its width before shifting, so no field
        /// spills into its neighbour, and the 0xAF example comes back unchanged.
        /// </summary>
        byte _getAudioBits()
        {
            byte AudioBit = Convert.ToByte(((UInt32)(m_soundFormat) & 0x0F) << 4);
            AudioBit = Convert.ToByte(((UInt32)(m_soundRate) & 0x03) << 2 | AudioBit);
            AudioBit = Convert.ToByte(((UInt32)(m_soundSize) & 0x01) << 1 | AudioBit);
            AudioBit = Convert.ToByte(((UInt32)(m_soundType) & 0x01) | AudioBit);
            return AudioBit;
        }

        #endregion
    }
}
