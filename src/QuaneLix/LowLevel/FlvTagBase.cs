/*
 * Gives an FLV tag its common shape: an 11-byte header, then a type-specific body. The header
 * holds a type byte, a 24-bit data size, a 24-bit timestamp plus an extension byte for its upper 8
 * bits, and a 24-bit stream id. FactoryConstructor reads that header through a caller-owned
 * position pointer, picks the subclass from the type byte and hands the body to that subclass's
 * _readTagBody. ToBuffer writes the header in the same order and then calls _writeTagBody.
 * Subclasses must keep DataSize equal to what _writeTagBody emits, because the size is written
 * before the body.
 */
using System;


namespace QuaneLix.LowLevel
{
    public abstract class FlvTagBase
    {
        #region eType

        /// <summary>
        /// These are the type bytes FactoryConstructor matches and ToBuffer writes; NotSet matches
        /// no tag.
        /// </summary>
        public enum eType:int
        {
            NotSet = 0,
            ScriptData = 18,
            Video = 9,
            Audio = 8
        }

        #endregion

        //
        // Member variables:
        //
        internal UInt32 m_uiTimestamp;
        /// <summary>
        /// Internal so FactoryConstructor can fill them on the new subclass instance; ToBuffer
        /// keeps only the low 24 bits of the stream id.
        /// </summary>
        internal UInt32 m_uiStreamId;
        protected byte[] m_payloadBuffer;
        /// <summary>
        /// Set by subclasses for a tag whose data size is 0; its body is then written as nothing.
        /// </summary>
        internal bool m_bZeroDataSizeTag;
    
        //
        // Accessors:
        //

        public abstract UInt32 DataSize
        {
            get;
        }

        /// <summary>
        /// The header is 1 type + 3 size + 3 timestamp + 1 extension + 3 stream id = 11 bytes.
        /// Example: DataSize 102 gives 113.
        /// </summary>
        public UInt32 TotalSize
        {
            get { return DataSize + 11; }
        }

        public UInt32 Timestamp
        {
            get { return m_uiTimestamp; }
        }

        public UInt32 StreamId
        {
            get { return m_uiStreamId; }
        }

        public byte[] Payload
        {
            // Returns the stored array itself, so writing into it changes the tag's payload.
            get { return m_payloadBuffer; }
        }

        //
        // Construction:
        //
        public FlvTagBase()
        {
            m_payloadBuffer = null;
            m_bZeroDataSizeTag = false;
        }


        /// <summary>
        /// ToBuffer picks the type byte from the first of these that is true, checking script, then
        /// audio, then video; if none is true it writes 0.
        /// </summary>
        public virtual bool IsAudio
        {
           get { return false; }
        }

        public virtual bool IsVideo
        {
            get { return false; }
        }

        public virtual bool IsScript
        {
            get { return false; }
        }

        public byte[] ToBuffer()
        {
            WrappedByteArray wrappedBuffer = new WrappedByteArray();

            byte bTagType = 0;
            if (IsScript)
            {
                bTagType = (byte)eType.ScriptData;
            }
            else if (IsAudio)
            {
                bTagType = (byte)eType.Audio;
            }
            else if (IsVideo)
            {
                bTagType = (byte)eType.Video;
            }

            wrappedBuffer.AddByte(bTagType);

            // Written as 24 bits, most significant byte first; any bits above 24 are dropped.
            // Example: 102 is written as 00 00 66.
            UInt32 uiDataSize = DataSize;
            wrappedBuffer.AddByte(Convert.ToByte((uiDataSize >> 16) & 0x0000FF));
            wrappedBuffer.AddByte(Convert.ToByte((uiDataSize >> 8) & 0x0000FF));
            wrappedBuffer.AddByte(Convert.ToByte((uiDataSize >> 0) & 0x0000FF));

            // The low 24 bits come first. Example: 0x01020304 is written as 02 03 04, and the
            // extension byte below as 01.
            wrappedBuffer.AddByte(Convert.ToByte((m_uiTimestamp >> 16) & 0x0000FF));
            wrappedBuffer.AddByte(Convert.ToByte((m_uiTimestamp >> 8) & 0x0000FF));
            wrappedBuffer.AddByte(Convert.ToByte((m_uiTimestamp >> 0) & 0x0000FF));

            // UPPER-8 bits of the timestamp.
            wrappedBuffer.AddByte(Convert.ToByte((m_uiTimestamp >> 24) & 0x0000FF));

            // NOTE!!  MUST BE ZERO!!!
            wrappedBuffer.AddByte(Convert.ToByte((m_uiStreamId >> 16) & 0x0000FF));
            wrappedBuffer.AddByte(Convert.ToByte((m_uiStreamId >> 8) & 0x0000FF));
            wrappedBuffer.AddByte(Convert.ToByte((m_uiStreamId >> 0) & 0x0000FF));

            // Stream data.
            _writeTagBody(wrappedBuffer);

            return wrappedBuffer.GetTightBuffer(false);
        }


        /// <summary>
        /// Reads one tag starting at *puiFilePos and advances the caller's position through the
        /// pointer. An unknown type byte returns null, with the position moved past that one byte
        /// only; so does a body that cannot be read, with the position inside the tag.
        /// </summary>
        unsafe static public FlvTagBase FactoryConstructor(ForwardFileBuffer ffb, UInt32* puiFilePos)
        {
            FlvTagBase tag = null;

            UInt32 uiStartPos = *puiFilePos;

            // Tag[i].TagType
            byte tagType = ffb.ByteAt(uiStartPos++);
            *puiFilePos = uiStartPos;

            if (tagType == (byte)eType.Audio)
            {
                tag = new FlvAudioTag();
            }
            else if (tagType == (byte)eType.ScriptData)
            {
                tag = new FlvScriptTag();
            }
            else if (tagType == (byte)eType.Video)
            {
                tag = new FlvVideoTag();
            }

            if (tag != null)
            {
                // Tag[i].Datasize
                UInt32 uiDataSize = Module1._readUInt24(ffb, *puiFilePos);
                *puiFilePos += 3;

                // Tag[i].Timestamp
                tag.m_uiTimestamp = Module1._readUInt24(ffb, *puiFilePos);
                *puiFilePos += 3;

                // Tag[i].Timestamp-ex
                // The extension byte holds the upper 8 bits of the timestamp.
                byte far_8_bits_of_ACTUAL_4_byte_timestamp_value = ffb.ByteAt(*puiFilePos);
                *puiFilePos += 1;
                // Example: a 24-bit field 0x00FFFF with extension byte 0x02 yields 0x0200FFFF.
                tag.m_uiTimestamp |= (UInt32)far_8_bits_of_ACTUAL_4_byte_timestamp_value << 24;

                // Tag[i].StreamId
                tag.m_uiStreamId = Module1._readUInt24(ffb, *puiFilePos);
                *puiFilePos += 3;

                // Tag[i].Body
                if (!tag._readTagBody(ffb, puiFilePos, uiDataSize))
                    tag = null;
            }

            return tag;
        }

        //
        // Abstract Methods:
        //
        unsafe protected abstract bool _readTagBody(ForwardFileBuffer ffb, UInt32* puiFilePos, UInt32 uiDataSize);
        /// <summary>
        /// Must emit exactly DataSize bytes.
        /// </summary>
        protected abstract void _writeTagBody(WrappedByteArray wrappedBuffer);
    }
}
