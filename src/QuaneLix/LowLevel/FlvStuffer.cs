/*
 * Turns a stream of RTMP messages into tags of a wrapped FlvFile, which this object owns and
 * disposes. The first onMetaData message is written as a script tag. Audio and video messages are
 * written only after that header exists, and each one records its timestamp. On Dispose, the
 * duration parameter is rewritten in seconds before the file is closed.
 */
using System;

namespace QuaneLix.LowLevel
{
    public class FlvStuffer : IDisposable
    {
        /// <summary>
        /// Owned file, set to null once disposed; the public members and AddRtmpMessage dereference
        /// it without a null check, so they are meant for use before Dispose.
        /// </summary>
        FlvFile m_flvFile;
        uint m_uiLastAudioTimstamp;
        uint m_uiLastVideoTimstamp;

        public uint Duration { get { return m_flvFile.m_uiDuration_ms; } }
        /// <summary>
        /// The unchecked cast wraps lengths at or above 2^32 bytes instead of throwing.
        /// </summary>
        public uint FileSize { get { return unchecked((uint)m_flvFile.GetLength()); } }
        public uint LastAudioTimstamp { get { return m_uiLastAudioTimstamp; } }
        public uint LastVideoTimstamp { get { return m_uiLastVideoTimstamp; } }
        /// <summary>
        /// The larger of the two stream timestamps, e.g. audio 4000 and video 3960 gives 4000.
        /// </summary>
        public uint LastTimstamp { get { return Math.Max(m_uiLastVideoTimstamp, m_uiLastAudioTimstamp); } }

        public FlvStuffer(FlvFile flvFile)
        {
            if (flvFile == null)
            {
                throw new System.NullReferenceException("flvFile");
            }
            m_flvFile = flvFile;
        }
        ~FlvStuffer()
        {
            Dispose(false);
        }
        private void _cleanUp()
        {
            {
                var flvFile = m_flvFile;

                if (flvFile != null && flvFile.IsMetaDataHeaderWritten)
                {
                    // Converts milliseconds to seconds as a double, e.g. 90500 ms becomes 90.5.
                    flvFile.SetScriptParameter("duration", flvFile.m_uiDuration_ms / 1000d);
                }
            }

            if (m_flvFile != null)
            {
                m_flvFile.Dispose();
                m_flvFile = null;
            }
        }
        public void AddRtmpMessage(RtmpMessage msg)
        {
            if (msg != null)
            {
                if (msg.IsMetaDataAmf0 || msg.IsAudioData || msg.IsVideoData)
                {
                    if (msg.IsMetaDataAmf0)
                    {
                        var metaData = (RtmpMessage_MetaDataAmf0)msg;

                        // Accepts only an unlabeled leading string parameter equal to
                        // "onMetaData", and only while no header exists, so later metadata
                        // messages are dropped.
                        if (!m_flvFile.IsMetaDataHeaderWritten  &&
                            metaData.Parameters.Count > 0 &&
                            metaData.Parameters[0].AmfDataType == RtmpParameter.eAmfDataType.CharString &&
                            metaData.Parameters[0].Label == null &&
                            ((RtmpParameter_String)metaData.Parameters[0]).Data == "onMetaData")
                        {
                            m_flvFile.AddScriptTag(metaData.Timestamp, metaData.AmfStreamId, metaData.Parameters);
                        }
                    }
                    else if (msg.IsAudioData && m_flvFile.IsMetaDataHeaderWritten)
                    {
                        var audioData = (RtmpMessage_AudioData)msg;

                        // Recorded before the null check, so a message without data still advances
                        // the timestamp.
                        m_uiLastAudioTimstamp = audioData.Timestamp;
                        if (audioData.Data != null)
                        {
                            var tag = new FlvAudioTag(audioData.Timestamp, audioData.MsgTarget, audioData.Data, audioData.Data.Length);
                            // Tags whose payload ends up empty are not written.
                            if (tag.Payload.Length > 0)
                            {
                                m_flvFile._addFlvTag(tag);
                            }
                        }
                    }
                    else if (msg.IsVideoData && m_flvFile.IsMetaDataHeaderWritten)
                    {
                        var videoData = (RtmpMessage_VideoData)msg;

                        m_uiLastVideoTimstamp = videoData.Timestamp;
                        if (videoData.Data != null)
                        {
                            var tag = new FlvVideoTag(videoData.Timestamp, videoData.MsgTarget, videoData.Data, videoData.Data.Length);
                            if (tag.Payload.Length > 0)
                            {
                                m_flvFile._addFlvTag(tag);
                            }
                        }
                    }
                }
            }
        }
        #region IDisposable Members
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose touches the file; the finalizer path does nothing.
            if (disposing)
            {
                _cleanUp();
            }
            else
            {
                // The finalizer leaves the file alone: it may already be finalized itself.
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            // Cleanup has already run, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
