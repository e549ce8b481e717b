/*
 * Holds an FLV script tag's payload as raw bytes. Reading copies the payload from the file buffer
 * and checks that it parses as AMF0, and writing emits the bytes unchanged. The parameter list can
 * be set from these bytes or parsed out of them on demand.
 */
using System;

namespace QuaneLix.LowLevel
{
    /// <summary>
    /// Represents a single FLV ScriptTag.
    /// </summary>
    public class FlvScriptTag : FlvTagBase
    {
        //----------------------------------------

        #region Properties

        public override uint DataSize
        {
            get
            {
                // A tag flagged as zero-size reports zero even while it holds a payload buffer.
                if (m_bZeroDataSizeTag)
                    return 0;

                return (uint)this.m_payloadBuffer.Length;
            }
        }

        public override bool IsScript
        {
            get { return true; }
        }

        #endregion

        //----------------------------------------

        #region Methods

        public override string ToString()
        {
            string s = string.Format("Script Tag StreamId={0} Timestamp={1} Payload={2}",
                m_uiStreamId, m_uiTimestamp, m_payloadBuffer.Length);

            return (s);
        }

        /// <summary>
        /// Any exception from copying or parsing returns false. By then the payload buffer has
        /// already been replaced, and the file position has not been advanced.
        /// </summary>
        unsafe protected override bool _readTagBody(ForwardFileBuffer ffb, uint* puiFilePos, uint uiDataSize)
        {
            bool bResult = true;

            try
            {
                // Copy tag-payload.
                Byte[] payload = new Byte[uiDataSize];
                base.m_payloadBuffer = payload;

                ffb.GetBytes(payload, *puiFilePos, (int)uiDataSize);

                // Parse the script; only whether it parses matters here.
                RtmpParameterList.ParseAmf0Buffer(m_payloadBuffer);

                *puiFilePos += uiDataSize;
            }
            catch (Exception)
            {
                bResult = false;
            }

            return bResult;
        }

        // Construct tag-data (the payload) into a buffer. 
        // (The payload doesn't include the FLV tag-header (11 bytes)
        unsafe protected override void _writeTagBody(WrappedByteArray wrappedBuffer)
        {
            wrappedBuffer.AddBuffer(this.m_payloadBuffer);
        }

        public void SetParameters(RtmpParameterList paramList)
        {
            // Replaces the payload with the list's serialized bytes, so DataSize follows the new
            // length.
            m_payloadBuffer = paramList.ToBuffer();
        }

        public RtmpParameterList GetParameters()
        {
            // Parses the bytes again on every call and does not cache the result.
            return (RtmpParameterList.ParseAmf0Buffer(m_payloadBuffer));
        }

        #endregion
    }
}
