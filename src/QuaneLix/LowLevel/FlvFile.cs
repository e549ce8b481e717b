using System;

using System.Collections;
using System.Threading;

namespace QuaneLix.LowLevel
{
    public class FlvFile :
        IEnumerable, IDisposable
    {
        /// <summary>
        /// These values are this class's own flags, not the header bit positions. Audio is 1 here
        /// but 4 in the file header, so always convert through _writeFileHeader.
        /// </summary>
        public enum eDataPresentFlags
        {
            Video = 0x00000002,
            Audio = 0x00000001,
            None  = 0x00000000
        };
        private ForwardFileBuffer m_ffb;
        private uint m_uiDataOffset;

        private bool m_bDisposed;

        private bool m_bMetaDataHeaderWritten;

        private object m_oLock;
        
        internal uint m_uiDuration_ms;
        public bool IsMetaDataHeaderWritten { get { return m_bMetaDataHeaderWritten; } }
        public uint Duration { get { return m_uiDuration_ms; } }

        //-----------------------------------------------------------------
        // no file
        private FlvFile(ForwardFileBuffer ffb)
        {
            m_ffb = ffb;
            m_uiDataOffset = 0;

            m_bDisposed = false;
            m_bMetaDataHeaderWritten = false;

            m_uiDuration_ms = 0;

            m_oLock = new object();
        }

        //-----------------------------------------------------------------
        // from file on disk
        public FlvFile(string strFilepath)
        {
            m_ffb = null;
            m_uiDataOffset = 0;

            m_bDisposed = false;
            m_bMetaDataHeaderWritten = false;

            m_uiDuration_ms = 0;
        
            m_oLock = new object();

                // open the file and see what it has
            m_ffb = new ForwardFileBuffer(strFilepath, false, false); // read this time around


            // The header is checked first because _walkTags relies on m_uiDataOffset set by
            // _readFileHeader. The file is released before any exception leaves, as the finalizer
            // does not release it.
            try
            {
                if (!_readFileHeader())
                {
                    throw new Exception("Invalid FLV file header.  Not recognized as an FLV file.");
                }
                if (!_walkTags())
                {
                    throw new Exception("Invalid FLV file content.  Unreadable tag data.");
                }
            }
            catch
            {
                Dispose();
                throw;
            }


            // we are done
        }

        //---------------------------------------------------------------------------
        // dispose
        ~FlvFile()
        {
            // Passing false skips m_ffb, because managed objects may already have been finalized
            // at this point.
            Dispose(false);
        }
        protected virtual void Dispose(bool bCalledFromCaller)
        {
            // The idea here is you that you get a chance to do any cleanup IF you
            // are called from somebody who knows what can be trusted and what can't
            if (bCalledFromCaller)
            {
                    // get rid of managed resources
                if (m_ffb != null)
                {
                    m_ffb.Dispose();
                    m_ffb = null;
                }

                    // get rid of unmanaged resources
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // After explicit disposal the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        // IEnumerable derived
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return (new FlvFileTagEnumerator(this));
        }
        public System.Collections.IEnumerator GetEnumerator()
        {
            return (new FlvFileTagEnumerator(this));
        }

        private void _constructorStart()
        {
            if (!_readFileHeader())
            {
                throw new Exception("Invalid FLV file header.  Not recognized as an FLV file.");
            }
            if (!_walkTags())
            {
                throw new Exception("Invalid FLV file content.  Unreadable tag data.");
            }

        }

        private bool _readFileHeader()
        {
            if (!m_ffb.IsASCIIStringAt(0, "FLV"))
            {
                return false;
            }

            m_ffb.ByteAt(3); // version
            byte bFlags = m_ffb.ByteAt(4);
            if ((bFlags & 0xfa) != 0x00) // we are fine with 0x01, and 0x05 or any other bit patterns that don't conflict, but we don't understand 0x00001010 or whatever this pattern may be
            {
                return false;
            }

            m_uiDataOffset = (uint)m_ffb.ReadInt32(8, false); // should be 9
            return true;
        }
        /// <summary>
        /// Reads every tag after the header, each followed by its 4-byte previous-tag size, and
        /// keeps the largest timestamp as the duration. False when a tag cannot be read whole.
        /// </summary>
        unsafe private bool _walkTags()
        {
            uint uiPos = _calcPositionOfFirstTag();
            long lLength = m_ffb.GetLength();
            try
            {
                while (uiPos < lLength)
                {
                    uint uiTagStart = uiPos;
                    FlvTagBase tag = _readTagAtLocation(&uiPos);

                    // A body read short, or a type that is not known, leaves the position
                    // somewhere else than the end that the tag header announced.
                    if (tag == null || uiPos != uiTagStart + tag.TotalSize || uiPos + 4 > lLength)
                        return false;

                    m_uiDuration_ms = Math.Max(m_uiDuration_ms, tag.m_uiTimestamp);
                    uiPos += 4;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets a number, found by its exact label at any depth, in the first tag when that is a
        /// script tag (onMetaData), and writes the tag's body back in place. Nothing changes when
        /// the tag holds no such number.
        /// </summary>
        unsafe public void SetScriptParameter(string strName, double dblValue)
        {
            Monitor.Enter(m_oLock);
            try
            {
                uint uiPos = _calcPositionOfFirstTag();
                FlvScriptTag tag = _readTagAtLocation(&uiPos) as FlvScriptTag;
                if (tag != null)
                {
                    RtmpParameterList paramList = tag.GetParameters();
                    foreach (RtmpParameter param in paramList.FindAllByLabelPrefix(strName, true))
                    {
                        if (param.Label == strName && param.AmfDataType == RtmpParameter.eAmfDataType.Number)
                        {
                            ((RtmpParameter_Number)param).Data = dblValue;

                            // A number keeps its 8 bytes, so the body keeps its size.
                            byte[] body = paramList.ToBuffer();
                            m_ffb.WriteAt(uiPos - body.Length, body);
                            break;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_oLock);
            }
        }

        internal void _addFlvTag(FlvTagBase tag)
        {
            // The whole append runs under the lock. This keeps each tag's bytes and its trailing
            // size adjacent when several threads append at once.
            Monitor.Enter(m_oLock);
            try
            {
                    // if we aren't even started yet, this had better be a script tag
                if (!m_bMetaDataHeaderWritten && !tag.IsScript)
                {
                    throw new ApplicationException("Attempt to add audio or video before metadata header.");
                }

                byte[] buffer = tag.ToBuffer();
                m_ffb.Append(buffer, buffer.Length);

                byte[] sizeBuffer = BitConverter.GetBytes(buffer.Length);
                // BitConverter gives host byte order. Reversing it yields the big-endian
                // PreviousTagSize that FLV expects after each tag, on a little-endian host.
                Array.Reverse(sizeBuffer);

                m_ffb.Append(sizeBuffer, 4);

                uint uiTimestamp = tag.m_uiTimestamp;
                // Duration keeps the largest timestamp seen, not the last one, so a tag arriving
                // out of order never shortens it.
                m_uiDuration_ms = Math.Max(m_uiDuration_ms, uiTimestamp);

                if (tag.IsScript)
                {
                    m_bMetaDataHeaderWritten = true;
                }
            }
            finally
            {
                Monitor.Exit(m_oLock);
            }
        }
        unsafe internal FlvTagBase _readTagAtLocation(uint *puiPosition)
        {
            return (FlvTagBase.FactoryConstructor(m_ffb, puiPosition));
        }
        internal uint _calcPositionOfFirstTag()
        {
            return (m_uiDataOffset + 4);
        }

        //-----------------------------------------------------------------
        // append A/V
        //-----------------------------------------------------------------
        public FlvAudioTag AddAudioTag(uint uiTimestamp, uint uiStreamId, byte[] buffer, int iBufferLength, bool bAddEvenIfPayloadIsEmpty)
        {
            FlvAudioTag tag = null;

            Monitor.Enter(m_oLock);
            try
            {
                    // if we aren't even started yet, there's no audio allowed in it
                if (!m_bMetaDataHeaderWritten)
                {
                    throw new ApplicationException("Attempt to add audio before metadata header.");
                }

                tag = new FlvAudioTag();
                tag.m_uiTimestamp = uiTimestamp;
                tag.m_uiStreamId = uiStreamId;

                tag.SetHeaderAndPayload(buffer, iBufferLength);
                // An empty payload is dropped unless the caller forces it. The tag is still
                // returned in that case, so the return value does not show whether anything was
                // appended.
                if (bAddEvenIfPayloadIsEmpty || tag.Payload.Length > 0)
                {
                    byte[] tagBuffer = tag.ToBuffer();
                    m_ffb.Append(tagBuffer, tagBuffer.Length);

                    // and then the size as an int32
                    byte[] sizeBuffer = BitConverter.GetBytes(tag.TotalSize);
                    Array.Reverse(sizeBuffer);

                    m_ffb.Append(sizeBuffer, 4);

                    m_uiDuration_ms = Math.Max(m_uiDuration_ms, uiTimestamp);
                }
            }
            finally
            {
                Monitor.Exit(m_oLock);
            }

            return (tag);
        }
        public FlvVideoTag AddVideoTag(uint uiTimestamp, uint uiStreamId, byte[] buffer, int iBufferLength, bool bAddEvenIfPayloadIsEmpty)
        {
            FlvVideoTag tag = null;

            Monitor.Enter(m_oLock);
            try
            {
                    // if we aren't even started yet, there's no video allowed in it
                if (!m_bMetaDataHeaderWritten)
                {
                    throw new ApplicationException("Attempt to add video before metadata header.");
                }

                tag = new FlvVideoTag();
                tag.m_uiTimestamp = uiTimestamp;
                tag.m_uiStreamId = uiStreamId;

                tag.SetHeaderAndPayload(buffer, iBufferLength);
                if (bAddEvenIfPayloadIsEmpty || tag.Payload.Length > 0)
                {
                    byte[] tagBuffer = tag.ToBuffer();
                    m_ffb.Append(tagBuffer, tagBuffer.Length);

                    // and then the size as an int32
                    byte[] sizeBuffer = BitConverter.GetBytes(tag.TotalSize);
                    Array.Reverse(sizeBuffer);

                    m_ffb.Append(sizeBuffer, 4);

                    m_uiDuration_ms = Math.Max(m_uiDuration_ms, uiTimestamp);
                }
            }
            finally
            {
                Monitor.Exit(m_oLock);
            }

            return (tag);
        }

        //-----------------------------------------------------------------
        // append script
        //-----------------------------------------------------------------
        public void AddScriptTag(uint uiTimestamp, uint uiStreamId, RtmpParameterList paramList)
        {
            Monitor.Enter(m_oLock);
            try
            {
                paramList.ValidateAsTopLevelOrThrow();

                // Only the first script tag writes the file header. The audio and video flags come
                // from this first parameter list alone, and later script tags cannot change them.
                if (!m_bMetaDataHeaderWritten)
                {
                    eDataPresentFlags flags = eDataPresentFlags.None;
                    // Any label starting with "audio" or "video" is enough to set the matching
                    // flag.
                    if (paramList.FindFirstByLabelPrefix("audio", true) != null )
                    {
                        flags = eDataPresentFlags.Audio;
                    }
                    if (paramList.FindFirstByLabelPrefix("video", true) != null)
                    {
                        flags |= eDataPresentFlags.Video;
                    }
                    _writeFileHeader(m_ffb, flags);
                    // The header is 9 bytes long, so this records 9. The first tag then starts
                    // after the zero size field, at 9 + 4 = 13, as computed by
                    // _calcPositionOfFirstTag.
                    m_uiDataOffset = (uint)(m_ffb.GetLength());
                    // The first PreviousTagSize field is always zero, so its byte order does not
                    // matter.
                    byte[] buffer = BitConverter.GetBytes((uint)0);
                    m_ffb.Append(buffer, buffer.Length);

                    m_bMetaDataHeaderWritten = true;
                }
                FlvScriptTag tag = new FlvScriptTag();
                tag.m_uiTimestamp = uiTimestamp;
                tag.m_uiStreamId = uiStreamId;
                tag.SetParameters(paramList);

                byte[] tagBuffer = tag.ToBuffer();
                m_ffb.Append(tagBuffer, tagBuffer.Length);


                // and then the size as an int32
                byte[] sizeBuffer = BitConverter.GetBytes(tag.TotalSize);
                Array.Reverse(sizeBuffer);

                m_ffb.Append(sizeBuffer, 4);
            }
            finally
            {
                Monitor.Exit(m_oLock);
            }
        }
        public int GetLength()
        {
            return ((int)m_ffb.GetLength());
        }

        //-----------------------------------------------------------------
        // The static/constructors
        //-----------------------------------------------------------------
        private static bool _writeFileHeader(ForwardFileBuffer ffb, FlvFile.eDataPresentFlags DataPresentFlags)
        {
            // The enum and header bits differ: audio maps to 0x04 and video to 0x01, so a file
            // with both gets 5. This matches the only bits _readFileHeader accepts under its 0xfa
            // mask.
            byte bDataPresent = 0; // neither
            if ((DataPresentFlags & eDataPresentFlags.Audio) == eDataPresentFlags.Audio)
            {
                bDataPresent = (byte)(bDataPresent + 4);
            }
            if ((DataPresentFlags & eDataPresentFlags.Video) == eDataPresentFlags.Video)
            {
                bDataPresent = (byte)(bDataPresent + 1);
            }
 
            byte[] buffer = new byte[9];
            buffer[0] = Convert.ToByte('F');
            buffer[1] = Convert.ToByte('L');
            buffer[2] = Convert.ToByte('V');
            // The header is version 1. Bytes 5 to 8 hold the big-endian header length, which is 9.
            buffer[3] = 1;
            buffer[4] = bDataPresent;
            buffer[5] = 0;
            buffer[6] = 0;
            buffer[7] = 0;
            buffer[8] = 9;
            ffb.Append(buffer, buffer.Length);
            
            return true;
        }
        public static FlvFile CreateFileW(string strFilepath)
        {
            ForwardFileBuffer ffb = new ForwardFileBuffer(strFilepath, false, true);
            // Any previous content is discarded, so the header written by the first AddScriptTag
            // lands at offset 0.
            ffb.Truncate();

            // The data offset stays 0 until the first script tag writes the header.
            FlvFile flvfile = new FlvFile(ffb);

            return (flvfile);
        }
    }
}
