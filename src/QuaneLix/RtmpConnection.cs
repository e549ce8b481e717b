using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;

using QuaneLix.LowLevel;

namespace QuaneLix
{
    /// <summary>
    /// Owns one TCP socket, the worker thread that reads every server message from it, and the list
    /// of streams opened or mounted on it. Commands are sent from the caller's thread, and their
    /// replies are collected by the worker into the message filter, which the caller polls. The
    /// constructor throws ApplicationException when the handshake fails, after releasing the socket
    /// and thread.
    /// </summary>
    public class RtmpConnection : IDisposable
    {
        /// <summary>
        /// Identifies the protocol used in the RTMP socket connection
        /// </summary>
        public enum eProtocol
        {
            /// <summary>
            /// Standard RTMP unencrypted
            /// </summary>
            RTMP
        }

        /// <summary>
        /// Client Caps identifier
        /// </summary>
        [Flags]
        public enum eCaps : uint
        {
            /// <summary>
            /// Not specified
            /// </summary>
            NotSpecified = 0x00000000,

            /// <summary>
            /// Unknown Capability 0
            /// </summary>
            Unknown0 = 0x00000001,

            /// <summary>
            /// Unknown Capability 1
            /// </summary>
            Unknown1 = 0x00000002,

            /// <summary>
            /// Unknown Capability 2
            /// </summary>
            Unknown2 = 0x00000004,

            /// <summary>
            /// Unknown Capability 3
            /// </summary>
            Unknown3 = 0x00000008,

            /// <summary>
            /// This appears to be the default
            /// </summary>
            DefaultCaps = (Unknown0 | Unknown1 | Unknown2 | Unknown3)
        }

        /// <summary>
        /// Supported audio codecs identifier
        /// </summary>
        [Flags]
        public enum eAudioCodec : uint
        {
            /// <summary>
            /// Not Specified
            /// </summary>
            SUPPORT_SND_NOT_SPECIFIED = 0x0000,

            /// <summary>
            /// Raw sound, no compression
            /// </summary>
            SUPPORT_SND_NONE = 0x0001,

            /// <summary>
            /// ADPCM compression
            /// </summary>
            SUPPORT_SND_ADPCM = 0x0002,

            /// <summary>
            /// mp3 compression
            /// </summary>
            SUPPORT_SND_MP3 = 0x0004,

            /// <summary>
            /// not sure
            /// </summary>
            SUPPORT_SND_INTEL = 0x0008,

            /// <summary>
            /// Not sure
            /// </summary>
            SUPPORT_SND_UNUSED = 0x0010,

            /// <summary>
            /// Nellymoser at 8 kHz compression
            /// </summary>
            SUPPORT_SND_NELLY8 = 0x0020,

            /// <summary>
            /// Nellymoser compression
            /// </summary>
            SUPPORT_SND_NELLY = 0x0040,

            /// <summary>
            /// G711A sound compression (Flash Media Server only)
            /// </summary>
            SUPPORT_SND_G711A = 0x0080,

            /// <summary>
            /// G711U sound compression (Flash Media Server only)
            /// </summary>
            SUPPORT_SND_G711U = 0x0100,

            /// <summary>
            /// NellyMouser at 16 kHz compression
            /// </summary>
            SUPPORT_SND_NELLY16 = 0x0200,

            /// <summary>
            /// Advanced audio coding (AAC) codec
            /// </summary>
            SUPPORT_SND_AAC = 0x0400,

            /// <summary>
            /// Speex Audio
            /// </summary>
            SUPPORT_SND_SPEEX = 0x0800,

            /// <summary>
            /// Support all codecs
            /// </summary>
            SUPPORT_SND_ALL = 0x0fff
        }

        /// <summary>
        /// Supported video codecs identifier
        /// </summary>
        [Flags]
        public enum eVideoCodec : uint
        {
            /// <summary>
            /// Not Specified
            /// </summary>
            SUPPORT_VID_NOT_SPECIFIED = 0x00,

            /// <summary>
            /// Not sure what this one is
            /// </summary>
            SUPPORT_VID_UNUSED = 0x01,

            /// <summary>
            /// Motion JPEG
            /// </summary>
            SUPPORT_VID_JPEG = 0x02,

            /// <summary>
            /// Sorenson Flash video
            /// </summary>
            SUPPORT_VID_SORENSON = 0x04,

            /// <summary>
            /// V1 screen sharing
            /// </summary>
            SUPPORT_VID_HOMEBREW = 0x08,

            /// <summary>
            /// On2 video (Flash 8+)
            /// </summary>
            SUPPORT_VID_VP6 = 0x10,

            /// <summary>
            /// On2 video with alpha channel
            /// </summary>
            SUPPORT_VID_VP6ALPHA = 0x20,

            /// <summary>
            /// Screen sharing version 2
            /// </summary>
            SUPPORT_VID_HOMEBREWV = 0x40,

            /// <summary>
            /// H264 Support version 4
            /// </summary>
            SUPPORT_VID_H264 = 0x80,

            /// <summary>
            /// Support all codecs
            /// </summary>
            SUPPORT_VID_ALL = 0xff
        }

        [Flags]
        public enum eVideoFunction : uint
        {
            /// <summary>
            /// Not Specified
            /// </summary>
            SUPPORT_VID_NOT_SPECIFIED = 0x00,

            SUPPORT_VID_CLIENT_SEEK = 0x01
        }

        [Flags]
        public enum eBehaviourFlags : uint
        {
            Default = 0x0,

            /// <summary>
            /// Skips the handshake entirely, and the worker starts reading the socket straight
            /// after connecting.
            /// </summary>
            DoNotSendHandshake = 0x1,

            /// <summary>
            /// The handshake still stops at the first failed stage, but the connection proceeds as
            /// if the handshake had succeeded.
            /// </summary>
            SendHandshakeButIgnoreHandshakeErrors = 0x2,

            /// <summary>
            /// Automatically send WindowAckSize messages when SetPeerBW messages are received from the server
            /// </summary>
            AutoRespondToSetPeerBW = 0x10,

            /// <summary>
            /// Automatically split aggregate messages into their individual messages
            /// </summary>
            AutoChopUpAggregateMessages = 0x20,

            /// <summary>
            /// Automatically send PONG messages when PING requests are received from the server
            /// </summary>
            AutoPingPong = 0x40,

            /// <summary>
            /// Automatically responsd to bandwidth check requests from the server
            /// </summary>
            AutoRespondToBandwidthCheck = 0x80,

            /// <summary>
            /// Sends an acknowledgement of the total bytes received each time the total passes the
            /// window size the server set.
            /// </summary>
            AutoDataAckReceivedData = 0x100,

            AutoAdjustAggregatedMediaMsgTarget = 0x200,

            AutoAdjustAggregatedMediaTimestamps = 0x400
        }

        /// <summary>
        /// Sent as C0 and required back as S0.
        /// </summary>
        static byte RTMP_VERSION = 3;
        static byte RTMPE_VERSION = 6;
        /// <summary>
        /// The size of C1, S1 and S2.
        /// </summary>
        static uint C1S1_LENGTH = 1536;
        /// <summary>
        /// The chunk size of every message this client sends. The client never announces another,
        /// so the server's SetChunkSize changes only how the server's own messages are read.
        /// </summary>
        static uint CLIENT_CHUNK_SIZE = 128;

        /// <summary>
        /// Called on the worker thread, with the stream already in Streaming state and already in
        /// the connection's list.
        /// </summary>
        public delegate void AutomaticStreamMountingCallbackDelegate(RtmpStream newStream, object oTag);

        // Private members
        private RtmpClient m_rtmpClient;
        private RtmpConnection.eProtocol    m_Protocol;
        private RtmpConnection.eBehaviourFlags m_BehaviourFlags;

        private Thread m_workerThread;
        private Socket m_socket;
        private ManualResetEvent m_killEvent;
        private bool m_bThreadHasExited;

        /// <summary>
        /// Set from S1 during the handshake and left unchanged afterward.
        /// </summary>
        private uint m_uiLastServerTime;
        private string m_strServerVersion;

        private readonly List<RtmpStream> m_Streams = new List<RtmpStream>();
        private uint m_uiChunkSize;

        private uint m_uiNextTransactionId;
        private uint m_uiTick;
        private uint m_uiNextAmfStreamId;
        /// <summary>
        /// 0 until the server sends WindowAckSize or SetWindowsAckSize is called. While it is 0, no
        /// acknowledgements are sent.
        /// </summary>
        private uint m_uiWindowSizeBytes;
        /// <summary>
        /// Absolute byte total at which the next acknowledgement is due.
        /// </summary>
        private uint m_uiNextDataAckBytes;
        private uint m_uiTotalBytesReceived;

        private uint m_uiResponseTimeout;
        private RtmpMessageFilter m_msgFilter;
        private RtmpParser m_parser;

        // Automatic stream mounting
        private AutomaticStreamMountingCallbackDelegate m_fnAutoMountCallback;
        private Object m_oAutoMountCallbackParam;

        internal uint m_uiBWCheckCounter;

        /// <summary>
        /// Gets a value indicating the number of milliseconds from this class instance
        /// was created on the local machine
        /// </summary>
        public uint Timestamp
        {
            get
            {
                uint uiTick, uiNow;
                uint uiRet;

                // m_uiTick stays 0 until a handshake runs. With DoNotSendHandshake, this value is
                // milliseconds since TickCount's own origin rather than since the connection
                // began.
                uiNow = (uint)Environment.TickCount;
                uiTick = m_uiTick;

                // Unsigned ms counter relative to m_uiTick. After TickCount wraps, the elapsed
                // time is the distance to uint.MaxValue plus the new tick; tick 4294967000 and now
                // 200 give 295 + 200 = 495.
                if (uiTick <= uiNow)
                {
                    uiRet = uiNow - uiTick;
                }
                else
                {
                    // rollover, since last call
                    uiRet = ((uint.MaxValue - uiTick) + uiNow);
                }

                return uiRet;
            }
        }

        /// <summary>
        /// Gets the agreed upon chunk size for the connection
        /// </summary>
        public uint ChunkSize { get { return m_uiChunkSize; } }
        
        /// <summary>
        /// In milliseconds. It bounds the handshake receives and the wait in SendMessageAndWaitEx
        /// and PlayStream.
        /// </summary>
        public uint ResponseTimeout
        {
            get { return m_uiResponseTimeout; }
            set { m_uiResponseTimeout = value; }
        }

        /// <summary>
        /// Gets the behaviour enums set for the connection
        /// </summary>
        public eBehaviourFlags BehaviourFlags
        {
            get { return m_BehaviourFlags; }
            set { m_BehaviourFlags = value; }
        }

        /// <summary>
        /// Gets the client that created this connection
        /// </summary>
        internal RtmpClient Client { get { return m_rtmpClient; } }
        
        internal RtmpConnection(RtmpClient rtmpClient, string strServer, uint uiPort, RtmpConnection.eProtocol Protocol, RtmpConnection.eBehaviourFlags BehaviourFlags)
        {
            m_rtmpClient = rtmpClient;
            m_Protocol = Protocol;
            m_BehaviourFlags = BehaviourFlags;

            m_socket = null;
            m_workerThread = null;
            m_killEvent = new ManualResetEvent(false);

            // Transaction ids cycle from 2 to 0x7fffff. See GetNextTransactionId.
            m_uiNextTransactionId = 0x02; // start at 0x02
            m_uiTick = 0;
            m_uiWindowSizeBytes = 0;

            // Starts at 128 until the server sends SetChunkSize. It is the size of the server's
            // chunks only; SendMessage chunks at CLIENT_CHUNK_SIZE.
            m_uiChunkSize = 128; // dflt RTMP spec initial value
            // AMF stream ids cycle from 8 to 27. See GetNextAmfStreamId.
            m_uiNextAmfStreamId = 8;

            // In milliseconds. It bounds each handshake receive and each wait for a command
            // response.
            m_uiResponseTimeout = 6000;

            m_uiLastServerTime = 0;
            m_strServerVersion = null;

            m_bThreadHasExited = false;

            m_msgFilter = new RtmpMessageFilter();
            m_parser = new RtmpParser(this);

            m_fnAutoMountCallback = null;
            m_oAutoMountCallbackParam = null;

            m_uiBWCheckCounter = 0x00;

            string strError;
            try
            {
                strError = _connectSocket(strServer, uiPort);

                if (strError == null)
                {
                    // This runs before the handshake, so any bytes already queued on a fresh
                    // connection cannot be mistaken for S0 or S1.
                    Utility._flushSocket(m_socket); // incase got eg policy error, as we dont inspect the connect response yet

                    if ((BehaviourFlags & eBehaviourFlags.DoNotSendHandshake) != eBehaviourFlags.DoNotSendHandshake)
                    {
                        strError = _handshake();
                    }
                }
            }
            catch
            {
                // A connect or handshake that throws releases the socket too, and its exception
                // leaves as is.
                _CleanUp();
                throw;
            }

            // The worker starts only after the handshake, because it calls Receive on the same
            // socket; started earlier, it would take the S0, S1 and S2 bytes the handshake is
            // waiting for.
            if (strError == null)
            {
                // all good, setup worker thread

                m_workerThread = new Thread(_worker);
                m_workerThread.Priority = ThreadPriority.AboveNormal;
                m_workerThread.Start();

                if (m_rtmpClient.EventsEnabled)
                {
                    // fire off event
                    RtmpEventArgs rtmpEventArgs = RtmpEventArgs.ConstructConnectionUpdate(RtmpEventArgs.eHint.ConnectionOpened);
                    m_rtmpClient.FireMessage(rtmpEventArgs);
                }
            }

            // This is reached both for a connect failure and for a handshake failure. _CleanUp
            // copes with a socket or thread that was never created.
            if (strError != null)
            {
                // An error occurred, abandon socket
                _CleanUp();
                throw new System.ApplicationException(strError);
            }
        }

        /// <summary>
        /// Both branches run the same _CleanUp.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                _DisposeManaged();
            }
            else
            {
                _DisposeUnmanaged();
            }
        }

        private void _DisposeManaged()
        {
            _CleanUp();
        }

        private void _DisposeUnmanaged()
        {
            _CleanUp();
        }

        // Dispose() calls Dispose(true)
        public void Dispose()
        {
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The socket is closed first because the worker sits in a blocking Receive; closing it
        /// makes Receive throw, so the worker sees the kill event and exits.
        /// </summary>
        private void _CleanUp()
        {
            _CleanUpSocket();

            if (m_workerThread != null)
            {
                m_killEvent.Set();

                // The worker is joined whatever it is doing, so the parser and filter are not
                // dropped under it; only a Close from its own thread (an event handler) goes on.
                if (m_workerThread != Thread.CurrentThread)
                    m_workerThread.Join(); // wait for thread to be done

                m_workerThread = null;
            }

            m_killEvent.Close();

            if (m_msgFilter is IDisposable)
            {
                (m_msgFilter as IDisposable).Dispose();
            }

            m_msgFilter = null;

            if (m_parser is IDisposable)
            {
                (m_parser as IDisposable).Dispose();
            }

            m_parser = null;

            // Chunk size, transaction id and clock go back to their values from before the
            // handshake. The stream list is emptied without sending deleteStream.
            m_uiChunkSize = 128; // reset handshake default
            lock (m_Streams) m_Streams.Clear();
            m_uiNextTransactionId = 0x02;
            m_uiTick = 0; // reset clock
        }

        private void _CleanUpSocket()
        {
            // The worker's exit path and _CleanUp can run this at the same time. Only the call that
            // swaps the socket out shuts it down and raises ConnectionClosed; any other does nothing.
            Socket socket = Interlocked.Exchange(ref m_socket, null);
            if (socket != null)
            {
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                    // a socket that the peer has reset is no longer connected
                }
                socket.Close();
                if (m_rtmpClient.EventsEnabled)
                {
                    // fire off event
                    RtmpEventArgs rtmpEventArgs = RtmpEventArgs.ConstructConnectionUpdate(RtmpEventArgs.eHint.ConnectionClosed);
                    m_rtmpClient.FireMessage(rtmpEventArgs);
                }
            }
        }

        public void Close()
        {
            // close all streams; DeleteStream takes each out of the list, so a copy is walked
            RtmpStream[] streams;
            lock (m_Streams) streams = m_Streams.ToArray();
            for (int i = 0; i < streams.Length; i++)
            {
                RtmpStream stream = streams[i];

                // deleteStream goes only to streams that are not yet closed, and only while the
                // connection is still valid. Once IsValid fails, the remaining streams are just
                // dropped by _CleanUp.
                if ((stream.State != RtmpStream.eState.Closed) && (IsValid() == null))
                {
                    DeleteStream(stream);
                }
            }

            _CleanUp();

            // The client is told only after the socket and worker are gone.
            m_rtmpClient.ConnectionClosed(this);
        }

        /// <returns>string containing problem, or null if ok</returns>
        public string IsValid()
        {
            string strError = null;

            // A tripped parser is checked before a lost socket, so its message is reported even
            // though the worker then clears the socket as well. Close drops the parser, and then
            // the lost socket is the reason.
            if (m_parser != null && m_parser.TrippedError != null)
            {
                strError = string.Format("The socket data parser has tripped.  {0}", m_parser.TrippedError);
            }
            else if (m_socket == null)
            {
                strError = "Socket connection has been lost.";
            }
            else
            {
                Thread workerThread = m_workerThread;

                if (workerThread == null)
                {
                    strError = "Socket processing has been stopped due to an application error.";
                }
                else if (m_bThreadHasExited)
                {
                    strError = string.Format("Socket data is no longer being processed due to an application error.  Additional code ({0}).", workerThread.ThreadState);
                }
            }

            return strError;
        }

        /// <summary>
        /// Each stage runs only if every stage before it succeeded, so the first failure skips the
        /// remaining reads and sends.
        /// </summary>
        private string _handshake()
        {
            if (m_socket == null) return "The network connection is not open.";

            string strError = null;
            // Both buffers hold 4 × 1536 = 6144 bytes. Only the first 1536 of each are used, for
            // C1 and for S1 then S2.
            byte[] C01 = new byte[C1S1_LENGTH * 4];
            byte[] S012 = new byte[C1S1_LENGTH * 4];

            // Prepare handshake
            m_uiTick = (uint)Environment.TickCount;

            // handshake start
            if (strError == null)
            {
                // C0
                C01[0] = RTMP_VERSION;

                // write
                m_socket.Send(C01, 1, SocketFlags.None);
            }

            // Prepare handshake data (C1)

            if (strError == null)
            {
                // Timestamp (Epoch timestamp used by receiver to sync playback of media)
                uint uiStamp = Timestamp;

                // C1 is built in the same buffer that held C0. C0 has already been sent, so
                // overwriting byte 0 with the timestamp does no harm. From byte 8 onward, each
                // byte holds i mod 255; byte 300 holds 45 and byte 510 holds 0.
                Module1._writeUInt32(uiStamp, C01, 0, WrappedByteArray.kSizeOf_UInt32, true);

                // Zeroes
                Module1._writeUInt32(0, C01, 4, WrappedByteArray.kSizeOf_UInt32, true);

                // Any data
                for (int i = 8; i < C1S1_LENGTH; i++)
                    C01[i] = (byte)(i - ((i / 255) * 255));

                // write
                m_socket.Send(C01, (int)C1S1_LENGTH, SocketFlags.None);

                // Read response from server and check version
                int iRead = Utility._socketReceive(m_socket, S012, (int)m_uiResponseTimeout, 1);
                // S0 must be exactly one byte equal to RTMP_VERSION (3).
                if (iRead == 1)
                {
                    byte S0 = S012[0];

                    if (S0 != RTMP_VERSION)
                    {
                        strError = string.Format("Unexpected S0 ({0}) from server. Expected {1}", S0, RTMP_VERSION);
                    }
                }
                else
                {
                    strError = string.Format("No S0 handshake returned from server.");
                }
            }

            // Read response from server S1

            if (strError == null)
            {
                int iLen = Utility._socketReceive(m_socket, S012, (int)m_uiResponseTimeout, (int)C1S1_LENGTH);
                if (iLen > 0)
                {
                    if (iLen == C1S1_LENGTH)
                    {
                        // S1 bytes 0 to 3 hold the server time, and bytes 4 to 7 are formatted as
                        // a dotted four-part version string, for example 4.0.1.2.
                        m_uiLastServerTime = Utility._readUInt32(S012, 0, WrappedByteArray.kSizeOf_UInt32, true);

                        // S1 is sent back unchanged as C2. It is the only C2 content this client
                        // produces.
                        m_strServerVersion =
                            string.Format("{0}.{1}.{2}.{3}", S012[4], S012[5], S012[6], S012[7]);

                        // write S1 bytes back as C2

                        m_socket.Send(S012, (int)C1S1_LENGTH, SocketFlags.None);
                    }
                    else
                    {
                        strError =
                            string.Format("Unexpected S1 length ({0}) from server. Expected {1} bytes.", iLen, C1S1_LENGTH);
                    }
                }
                else
                {
                    strError = string.Format("No S1 handshake returned from server.");
                }
            }

            // Wait for response from server, S2

            if (strError == null)
            {
                // S2 is read into the same buffer, overwriting S1, which has already been echoed.
                int iLen = Utility._socketReceive(m_socket, S012, (int)m_uiResponseTimeout, (int)C1S1_LENGTH);
                if (iLen > 0)
                {
                    // S2 bytes 0 to 7 are read but not checked. Only the content from offset 8 is
                    // compared against the C1 that was sent.
                    if (iLen == C1S1_LENGTH)
                    {
                        // ignore first 4 bytes, should be timestamp
                        uint uiStamp = Utility._readUInt32(S012, 0, WrappedByteArray.kSizeOf_UInt32, true);

                        // ignore next timestamp, should be uiStamp
                        uint uiStampMatch = Utility._readUInt32(S012, 4, WrappedByteArray.kSizeOf_UInt32, true);

                        // match content next, from position 8 on
                        if (Utility._isContentMatch(S012, C01, 8, C1S1_LENGTH) == false)
                        {
                            strError = string.Format("Unexpected values in handshake.  S2 does not match C1.");
                        }
                    }
                    else
                    {
                        strError =
                            string.Format("Unexpected S2 length ({0}) from server. Expected {1} bytes.", iLen, C1S1_LENGTH);
                    }
                }
                else
                {
                    strError = string.Format("No S2 handshake returned from server.");
                }
            }

            // The flag discards only the error text. Stages after the first failure were still
            // skipped, and the worker starts with whatever bytes remain unread on the socket.
            if ((m_BehaviourFlags & eBehaviourFlags.SendHandshakeButIgnoreHandshakeErrors) == eBehaviourFlags.SendHandshakeButIgnoreHandshakeErrors)
            {
                // just force okay

                strError = null;
            }

            return strError;
        }

        private void _worker()
        {
            RtmpMessage message;
            RtmpMessage_CommandAmf0 msgCmd;
            RtmpMessageList list;
            int i;
            bool socketHasBroken = false;
            // Starts at 32768 bytes. It collects socket reads until the parser has a whole
            // message, which may span several reads.
            WrappedByteArray socketBuffer = new WrappedByteArray(32768);

            try
            {
                m_bThreadHasExited = false;

                int receiveBufferLength = 262144; // Research suggests this is a sweatspot performance wise
                byte[] receiveSocketDataBuffer = new byte[receiveBufferLength];
                int iLen = 0;

                try
                {
                    while (!socketHasBroken)
                    {
                        // Polled without waiting, once per loop. Because Receive blocks, a set
                        // kill event is only seen after Receive returns or throws, which is why
                        // _CleanUp closes the socket first.
                        if (m_killEvent.WaitOne(0, true) == true)
                            break;

                        // Dump received socket data into a reuseable dynamic byte array
                        try
                        {
                            iLen = m_socket.Receive(receiveSocketDataBuffer, receiveBufferLength, SocketFlags.None);

                            // Zero bytes from Receive means the peer closed the connection.
                            if (iLen == 0)
                            {
                                // Remote Host has ended connection
                                socketHasBroken = true;
                            }
                        }
                        catch
                        {
                            // socket fails if someone externally calls Connection.Dispose
                            // (due to eg: it being unreachable)
                            socketHasBroken = true;
                        }

                        // No point doing work if socket was broken due to connection being lost
                        if (!socketHasBroken)
                        {
                            // The running total is a uint and wraps to 0 after 4 GiB under C#'s
                            // default unchecked arithmetic. The data-ack threshold below is
                            // compared against it.
                            if (iLen > 0)
                            {
                                // Count bytes received total
                                m_uiTotalBytesReceived += (uint)iLen;

                                // Add bytes to the Reusable Buffer (so bytes 0 - length will be set from last operation)
                                socketBuffer.AddBuffer(receiveSocketDataBuffer, 0, iLen);

                                //
                                // socketBuffer should be a collection of bytes from the socket connection (so there may be more than one "message"
                                //
                                do
                                {
                                    // Check if we still have something in the reusable buffer
                                    if (socketBuffer.GetUsedLength() <= 0)
                                    {
                                        // Out of bytes to process, wait til next socket read
                                        break;
                                    }

                                    // Check for new messages, Process() will attempt to shift all bytes read off
                                    // But remember it may take a few Packets to fulfill the size of some messages
                                    message = m_parser.Process(socketBuffer);

                                    // Null means the buffer does not yet hold a complete message,
                                    // or the parser has tripped. The else branch tells these two
                                    // cases apart.
                                    if (message != null)
                                    {
                                        list = new RtmpMessageList();

                                        // Split aggregate messages into their individual messages (if requested)
                                        if (message.MsgType == RtmpMessage.eMsgType.Aggregate &&
                                            (m_BehaviourFlags & eBehaviourFlags.AutoChopUpAggregateMessages) == eBehaviourFlags.AutoChopUpAggregateMessages)
                                        {
                                            // If the aggregate cannot be split, the original
                                            // message is delivered whole rather than lost.
                                            if (!m_parser.ProcessAggregate((RtmpMessage_Raw)message, list))
                                            {
                                                list.Clear();
                                                list.Add(message);
                                            }
                                        }
                                        else
                                        {
                                            list.Add(message);
                                        }

                                        for (i = 0; i < list.Count; i++)
                                        {
                                            message = list[i];
                                            RtmpStream stream = null;

                                            // Find owner, if any
                                            uint uiStreamId = message.MsgTarget;

                                            // Control messages may name the stream they apply to
                                            if (message.IsControl)
                                            {
                                                // A nonzero stream id inside a control message
                                                // overrides the message target. Zero keeps the
                                                // target.
                                                RtmpMessage_Control msgControl = (RtmpMessage_Control)message;
                                                if (msgControl.StreamId != 0)
                                                {
                                                    // deal with it as if the sender specified this streamId
                                                    uiStreamId = msgControl.StreamId;
                                                }
                                            }

                                            // get stream we should relay message through; callers change the list meanwhile
                                            lock (m_Streams)
                                            {
                                                for (int iStream = 0; iStream < m_Streams.Count; iStream++)
                                                {
                                                    // Only streams that are not closed can receive
                                                    // messages, and the first one matching the id wins.
                                                    if ((m_Streams[iStream].StreamId == uiStreamId) && (m_Streams[iStream].State != RtmpStream.eState.Closed))
                                                    {
                                                        stream = m_Streams[iStream];
                                                        break;
                                                    }
                                                }
                                            }

                                            // Pre Process the messages, some messages may trigger new fields in RtmpStream (eg resolution)
                                            // Note: The user will get an onMetaData msg with this data, but it doesnt hurt to update field here too
                                            if (stream != null)
                                            {
                                                // PreProcess runs before recovered messages are
                                                // inserted. Those messages get their own PreProcess
                                                // when the loop reaches them.
                                                stream.PreProcess(message);
                                            }

                                            // Check if there are still messages thar need translations types, we quite often get "Raw" for audio messages etc
                                            if (message.IsRaw && (((RtmpMessage_Raw)message).RecoveredMsgList.Count > 0))
                                            {
                                                RtmpMessage_Raw msgRaw = (RtmpMessage_Raw)message;
                                                // recovered msg list, insert after current position
                                                for (int j = 0; j < msgRaw.RecoveredMsgList.Count; j++)
                                                {
                                                    // Recovered messages go directly after the current
                                                    // entry. list.Count is re-read on every pass, so
                                                    // they are handled next; [A, B] with A recovering r1
                                                    // and r2 becomes [A, r1, r2, B].
                                                    list.Insert(i + j + 1, msgRaw.RecoveredMsgList[j]);
                                                }
                                            }

                                            if (message.IsSetPeerBW)
                                            {
                                                RtmpMessage_SetPeerBW msg_setPeerBW = (RtmpMessage_SetPeerBW)message;
                                                if ((m_BehaviourFlags & eBehaviourFlags.AutoRespondToSetPeerBW) == eBehaviourFlags.AutoRespondToSetPeerBW)
                                                {
                                                    // The reply repeats the peer bandwidth value as our
                                                    // window size. SendMessage takes the socket lock, so
                                                    // this cannot interleave with a send from a caller
                                                    // thread.
                                                    RtmpMessage_WindowAckSize msgAck = RtmpMessage_WindowAckSize.Build(this, msg_setPeerBW.Value);
                                                    SendMessage(msgAck);
                                                }
                                            }
                                            else if (message.IsWindowAckSize)
                                            {
                                                // Both the window and the next ack point are set to
                                                // the absolute value, not added to the bytes already
                                                // received. With 3,000,000 bytes received and a
                                                // window of 2,500,000, the next ack check fires at
                                                // once.
                                                RtmpMessage_WindowAckSize windowAckSize = (RtmpMessage_WindowAckSize)message;
                                                uint uiAck = windowAckSize.Value;
                                                m_uiWindowSizeBytes = uiAck;
                                                m_uiNextDataAckBytes = uiAck;
                                            }
                                            else if (message.IsSetChunkSize)
                                            {
                                                // need to do this to receive further messages as the server may now
                                                // have changed chunk sizes for future message payloads
                                                RtmpMessage_SetChunkSize msgChunkSize = (RtmpMessage_SetChunkSize)message;
                                                // Outgoing messages keep CLIENT_CHUNK_SIZE, as the
                                                // size announced applies to the server's messages.
                                                m_uiChunkSize = msgChunkSize.Value;
                                            }
                                            else if (message.IsControl)
                                            {
                                                RtmpMessage_Control msgControl = (RtmpMessage_Control)message;
                                                if ((msgControl.ControlCode == RtmpMessage_Control.eControlCode.PING_REQUEST) && ((m_BehaviourFlags & eBehaviourFlags.AutoPingPong) == eBehaviourFlags.AutoPingPong))
                                                {
                                                    // if control message, and auto-pingpong is on, and control type is ping request, reply with pong
                                                    RtmpMessage reply = RtmpMessage_Control.Build_Pong(this, msgControl);
                                                    SendMessage(reply);
                                                    // and notify end user
                                                    if (m_rtmpClient.EventsEnabled)
                                                    {
                                                        RtmpEventArgs rtmpEventArgs = RtmpEventArgs.ConstructPingsExchanged();
                                                        m_rtmpClient.FireMessage(rtmpEventArgs);
                                                    }
                                                }
                                                else if (msgControl.ControlCode == RtmpMessage_Control.eControlCode.STREAM_BEGIN)
                                                {
                                                    // server may broadcast STREAM_BEGIN to all streams,
                                                    // in which case we should mark this stream as in-use

                                                    if (stream == null && m_fnAutoMountCallback != null)
                                                    {
                                                        // The mount callback runs on the worker thread.
                                                        // Blocking in it stops message processing, and a
                                                        // command wait started from it receives no reply
                                                        // until it returns.
                                                        RtmpStream autoStream = new RtmpStream(this, uiStreamId);
                                                        autoStream.State = RtmpStream.eState.Streaming;
                                                        // Only a STREAM_BEGIN for an id with no open stream
                                                        // mounts a new stream, and only while a callback is
                                                        // registered. Passing null to
                                                        // RegisterAutomaticStreamMountingCallback turns this
                                                        // off.
                                                        lock (m_Streams) m_Streams.Add(autoStream);
                                                        m_fnAutoMountCallback(autoStream, m_oAutoMountCallbackParam);
                                                    }
                                                }
                                            }
                                            else if (message.IsCommandAmf0)
                                            {
                                                msgCmd = (RtmpMessage_CommandAmf0)message;

                                                // Because of the else-if chain, the onBWDone and
                                                // onBwCheck replies are sent only for commands whose
                                                // target is not stream 0.
                                                if (msgCmd.MsgTarget == 0)
                                                {
                                                    // Only an exact "close" with three parameters
                                                    // (string, number, null) on stream 0 ends the
                                                    // connection.
                                                    if (msgCmd.Parameters.Count == 3 &&
                                                        msgCmd.Parameters[0].AmfDataType == RtmpParameter.eAmfDataType.CharString &&
                                                        msgCmd.Parameters[1].AmfDataType == RtmpParameter.eAmfDataType.Number &&
                                                        msgCmd.Parameters[2].AmfDataType == RtmpParameter.eAmfDataType.Null &&
                                                        string.Compare(((RtmpParameter_String)msgCmd.Parameters[0]).Data, "close", false) == 0)
                                                    {
                                                        // "close" raised for stream: 0, kill
                                                        socketHasBroken = true;
                                                        // This leaves the message loop before the filter
                                                        // step, so the close is never queued for waiters and
                                                        // later messages in the list are dropped.
                                                        break;
                                                    }
                                                }
                                                else if ((m_BehaviourFlags & eBehaviourFlags.AutoRespondToBandwidthCheck) == eBehaviourFlags.AutoRespondToBandwidthCheck &&
                                                    msgCmd.Parameters.Count == 3
                                                    && string.Compare(((RtmpParameter_String)msgCmd.Parameters[0]).Data, "onBWDone", false) == 0)
                                                {
                                                    // onBWDone()
                                                    SendMessage(RtmpMessage_CommandAmf0.Build_NetStream_CheckBandwidthResult(this));
                                                }
                                                else if ((m_BehaviourFlags & eBehaviourFlags.AutoRespondToBandwidthCheck) == eBehaviourFlags.AutoRespondToBandwidthCheck &&
                                                    msgCmd.Parameters.Count >= 4 &&
                                                    string.Compare(((RtmpParameter_String)msgCmd.Parameters[0]).Data, "onBwCheck", false) == 0)
                                                {
                                                    // onBwCheck callback, its this:

                                                    //  0 (command - UTF-8 - size byte + 12) "onBwCheck"
                                                    //  0 (transId - number - 00 + 8 bytes)     0
                                                    //  5 (commandObject - NULL -   05)
                                                    //  0 (response - number - 8 bytes) 64 (kbps?)
                                                    //  2 (format byte2) 31 (array markter) 00 00 00 00 (com) (array size)

                                                    // just reply to the bwCheck() like usual
                                                    SendMessage(RtmpMessage_CommandAmf0.Build_NetStream_CheckBandwidthResult(this));
                                                }
                                            }
                                            else if (message.IsRaw && message.MsgType != RtmpMessage.eMsgType.Aggregate)
                                            {
                                                // cant translate body of msg, notify client
                                                if (m_rtmpClient.EventsEnabled)
                                                {
                                                    RtmpEventArgs rtmpEventArgs = RtmpEventArgs.ConstructCannotTranslateMsg(stream, message);
                                                    m_rtmpClient.FireMessage(rtmpEventArgs);
                                                }
                                            }

                                            // various admin chores that connection might need to do

                                            if ((m_BehaviourFlags & eBehaviourFlags.AutoDataAckReceivedData) == eBehaviourFlags.AutoDataAckReceivedData)
                                            {
                                                uint uiNext = m_uiNextDataAckBytes; // copy ref to local var to prevent race
                                                // A zero threshold means no window size is known
                                                // yet, so no acknowledgements are sent.
                                                if (uiNext > 0)
                                                {
                                                    uint uiReceived = m_uiTotalBytesReceived;
                                                    if (uiReceived >= uiNext)
                                                    {
                                                        // enough data to AOK server for more data
                                                        RtmpMessage_DataAck ack = RtmpMessage_DataAck.Build(this, uiReceived);
                                                        SendMessage(ack);

                                                        // The next ack point is the window past the current
                                                        // total; with a 2,500,000 window and 2,600,000
                                                        // received, it becomes 5,100,000. The total only
                                                        // grows per socket read, so later messages from the
                                                        // same read do not ack again.
                                                        m_uiNextDataAckBytes = m_uiWindowSizeBytes + m_uiTotalBytesReceived;

                                                        if (m_rtmpClient.EventsEnabled)
                                                        {
                                                            RtmpEventArgs rtmpEventArgs = RtmpEventArgs.ConstructReceivedDataAck();
                                                            m_rtmpClient.FireMessage(rtmpEventArgs);
                                                        }
                                                    }
                                                }
                                            }

                                            // Only messages the filter accepts are queued. Those
                                            // queued messages are what SendMessageAndWaitEx and
                                            // PlayStream dequeue as replies.
                                            if (m_msgFilter.IsPass(message))
                                            {
                                                m_msgFilter.Add(message);
                                            }
                                        }
                                    }
                                    // Passed the message we can get back into a blocking read
                                    else if (!socketHasBroken)
                                    {
                                        // It may be that parser has been stunned, if so we have no way of knowing what data is what in the socket, so just kill the lot
                                        // socket connection
                                        if (m_parser.TrippedError != null)
                                        {
                                            // After a parser trip, the remaining bytes cannot be
                                            // split into messages, so the connection is dropped
                                            // rather than resynchronised.
                                            if (m_rtmpClient.EventsEnabled)
                                            {
                                                RtmpEventArgs rtmpEventArgs = RtmpEventArgs.ConstructTrippedError(m_parser.TrippedError);
                                                m_rtmpClient.FireMessage(rtmpEventArgs);
                                            }

                                            // Break out of all loops
                                            socketHasBroken = true;
                                            break;
                                        }

                                        // no more messages to process
                                        break;
                                    }
                                }while (!socketHasBroken);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // random error
                }

                // close streams as they're not accepting messages
                lock (m_Streams)
                {
                    for (i = 0; i < m_Streams.Count; i++)
                    {
                        // Every stream is marked closed before the socket is released. Streams stay in
                        // the list, so MountStream will still reject their ids.
                        m_Streams[i].SetState(RtmpStream.eState.Closed);
                    }
                }

                _CleanUpSocket();
                // This is set last, after the socket is gone, so IsValid has already been
                // reporting the lost socket by the time it is true.
                m_bThreadHasExited = true;
            }
            finally
            {
                socketBuffer.Dispose();
            }
        }

        private string _connectSocket(string strServer, uint uiPort)
        {
            string strError = null;
            IPAddress[] ipAddresses;
            int i;

            // A literal address skips the DNS lookup. A host name is resolved, and its addresses
            // are tried in the order DNS returns them.
            IPAddress ipAddress = null;

            // try to parse as numeric address (rather than do a dns lookup)
            if (IPAddress.TryParse(strServer, out ipAddress))
            {
                ipAddresses = new IPAddress[1];
                ipAddresses[0] = ipAddress;
            }
            else
            {
                // domain, do dns lookup
                ipAddresses = Dns.GetHostEntry(strServer).AddressList;
            }

            // try each ip address until one connects
            for (i = 0; i < ipAddresses.Length; i++)
            {
                IPEndPoint ep = new IPEndPoint(ipAddresses[i], (int)uiPort);
                Socket socket = new
                    Socket(ep.AddressFamily,
                    SocketType.Stream,
                    ProtocolType.Tcp);
                // Socket.Connect throws when an address refuses the connection. That socket is
                // closed and the next address tried; the last address's exception leaves the
                // constructor as is. Only a connect that returns without throwing and reports
                // Connected ends the search.
                try
                {
                    socket.Connect(ep);
                }
                catch (SocketException)
                {
                    socket.Close();
                    if (i == ipAddresses.Length - 1)
                        throw;
                    continue;
                }
                if (socket.Connected == true)
                {
                    // good, bail out
                    m_socket = socket;
                    break;
                }
            }

            // Always null here. Failures surface as exceptions from Dns.GetHostEntry or
            // Socket.Connect.
            return strError;
        }

        public RtmpMessage_CommandAmf0 SendMessageAndWait(RtmpMessage_CommandAmf0 msg)
        {
            return SendMessageAndWaitEx(msg, false);
        }

        public RtmpMessage_CommandAmf0 SendMessageAndWaitEx(RtmpMessage_CommandAmf0 msg, bool bResultOrError)
        {
            string strError;
            RtmpMessage_CommandAmf0 responseMsg = null;
            
            int timeoutThreshold;

            strError = null;

            if (strError == null)
            {
                // The filter is armed before sending, so a reply that the worker handles
                // immediately is still captured.
                m_msgFilter.SetupForResponseTo(msg, true);

                // Special case, handling a _result or _error event for connect and createStream responses
                if (bResultOrError)
                {
                    // For connect and createStream replies, the first parameter is expected to be
                    // _result or _error rather than a named command.
                    m_msgFilter.FirstParamIsResultOrError = true;
                }
                SendMessage(msg);
                
                // The deadline is in Environment.TickCount milliseconds, and the queue is polled
                // every 50 ms.
                timeoutThreshold = Environment.TickCount + (int)m_uiResponseTimeout;
                if (Environment.TickCount < timeoutThreshold)
                {
                    while (true)
                    {
                        if (!m_msgFilter.IsMsgListEmpty())
                        {
                            // Got response
                            break;
                        }
                        else
                        {
                            // A null socket means the worker has shut down. IsValid supplies the
                            // reason, and the wait ends early instead of running to the deadline.
                            if (m_socket == null)
                            {
                                strError = IsValid();
                                break;
                            }
                            Thread.Sleep(50);
                        }

                        if (Environment.TickCount >= timeoutThreshold)
                        {
                            // timeout, dont wait forever
                            break;
                        }
                    }
                }

                if (strError == null && m_msgFilter.IsMsgListEmpty())
                {
                    strError = "Timeout waiting for command response.";
                }
            }

            if (!m_msgFilter.IsMsgListEmpty())
            {
                // Only the first queued reply is returned. Its first parameter is cast to a
                // string, and an empty string is treated as an error even though a reply arrived.
                RtmpMessage_CommandAmf0 response = (RtmpMessage_CommandAmf0)m_msgFilter.RemoveTop();

                if (((RtmpParameter_String)response.Parameters[0]).Data.Length == 0)
                {
                    // empty string in first param when none was expected
                    strError = string.Format("Server returned empty string as first parameter when non-null string was expected.  Response detail follows:  {0}",
                        response.ToString(RtmpMessage.eToStringFormat.FullSingleLine));
                }
                else
                {
                    responseMsg = response;
                }
            }

            // uh-uh, interested now in _any_ relevant messages being processed / collected in the msglist
            m_msgFilter.Enabled = false;

            // A missing reply with no error so far is reported with the connection's own state, if
            // it has one.
            if (responseMsg == null && strError == null)
            {
                strError = IsValid();
            }

            if (strError != null)
                throw new System.ApplicationException(strError);

            return responseMsg;
        }

        public void SendMessage(RtmpMessage msg)
        {
            string strError;
            byte[] msgToSend;

            // The socket object is the lock, so the worker's automatic replies and sends from
            // caller threads never interleave their chunks. It is read once, as the worker may
            // clear m_socket meanwhile, and unlocked whatever the send throws.
            Socket socket = m_socket;
            System.Threading.Monitor.Enter(socket);
            try
            {
                // The connection is checked before the send and again after it, so a failure during
                // the send is reported by this call.
                strError = IsValid();

                if (strError == null)
                {
                    msgToSend = msg.ToBuffer(CLIENT_CHUNK_SIZE);
                    socket.Send(msgToSend, msgToSend.Length, SocketFlags.None);
                }
            }
            finally
            {
                // unlock stream
                System.Threading.Monitor.Exit(socket);
            }
            
            if (strError == null)
            {
                strError = IsValid();
            }

            if (strError != null)
                throw new System.ApplicationException(strError);
        }

        /// <summary>
        /// Returns 2, 3, … up to 0x7fffff. After 0x7fffff is handed out, the counter goes back to
        /// 2, so ids repeat after 8,388,606 calls.
        /// </summary>
        public uint GetNextTransactionId()
        {
            uint uiResult = m_uiNextTransactionId;

            uint uiNext = uiResult + 1;
            m_uiNextTransactionId = uiNext;

            //24-bit integer
            if (uiNext > 0x7fffff)
            {
                m_uiNextTransactionId = 0x02;
            }


            return uiResult;
        }

        /// <summary>
        /// Returns 8 through 27, then starts again at 8, so 20 ids are in use before one repeats.
        /// </summary>
        public uint GetNextAmfStreamId()
        {
            uint uiResult = m_uiNextAmfStreamId;

            uint uiNext = uiResult + 1;

            m_uiNextAmfStreamId = uiNext;
            if (uiNext >= 0x1c)
            {
                m_uiNextAmfStreamId = 0x08;
            }

            return uiResult;
        }

        /// <summary>
        /// Reaches the application only if the reply's first parameter is _result. For _error, the
        /// server's fourth parameter is reported; anything else reports every parameter.
        /// </summary>
        private string _connectToApplication(RtmpMessage_CommandAmf0 msg)
        {
            RtmpMessage_CommandAmf0 response;
            string strError = null;
            string strFirst;

            if (strError == null)
            {
                try
                {
                    response = SendMessageAndWaitEx(msg, true);
                    strFirst = null;
                    if (response.Parameters[0].AmfDataType == RtmpParameter.eAmfDataType.CharString)
                    {
                        strFirst = ((RtmpParameter_String)response.Parameters[0]).Data;
                    }

                    if (string.Compare(strFirst, RtmpMessage.CommandResult_Result, false) != 0)
                    {
                        if (string.Compare(strFirst, RtmpMessage.CommandResult_Error, false) == 0)
                        {
                            strError = string.Format("Failed to connect to server.  Server response follows:  {0}",
                                response.Parameters[3].ToString(RtmpParameter.eToStringFormat.FullSingleLine));
                        }
                        else
                        {
                            strError = string.Format("Expected _result or _error in first parameter from server.  Parameters are as follows: {0}",
                                response.Parameters.ToString(RtmpParameter.eToStringFormat.FullSingleLine));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Timeouts and socket failures from the wait end up here and are folded into
                    // one message.
                    strError = string.Format("Failed to connect to stream application.  {0}", ex.Message);
                }
            }

            if (strError == null)
            {
                strError = IsValid();
            }

            return strError;
        }

        public void ConnectToApplication(RtmpMessage_CommandAmf0 msg)
        {
            string strError = IsValid();

            if (strError == null)
            {
                strError = _connectToApplication(msg);
            }

            if (strError != null)
                throw new System.ApplicationException(strError);
        }

        /// <summary>
        /// Builds the connect command from these values and sends it, with the same result handling
        /// as the overload taking a prebuilt message.
        /// </summary>
        public void ConnectToApplication(string strApp,
                                                string strFlashVersion,
                                                string strSwfUrl,
                                                string strTcUrl,
                                                bool bFPad,
                                                RtmpConnection.eCaps Caps,
                                                RtmpConnection.eAudioCodec AudioCodecs,
                                                RtmpConnection.eVideoCodec VideoCodecs,
                                                RtmpConnection.eVideoFunction VideoFunction,
                                                string strPageUrl)
        {
            string strError = IsValid();

            if (strError == null)
            {
                RtmpMessage_CommandAmf0 msg = RtmpMessage_CommandAmf0.Build_NetConnection_Connect(this,
                                                                                        strApp,
                                                                                        strFlashVersion,
                                                                                        strSwfUrl,
                                                                                        strTcUrl,
                                                                                        bFPad,
                                                                                        Caps,
                                                                                        AudioCodecs,
                                                                                        VideoCodecs,
                                                                                        VideoFunction,
                                                                                        strPageUrl);

                strError = _connectToApplication(msg);
            }

            if (strError != null)
                throw new System.ApplicationException(strError);
        }

        /// <summary>
        /// The new stream id comes from the fourth reply parameter, which must be a number;
        /// anything else fails before the first parameter is looked at.
        /// </summary>
        public RtmpStream CreateStream()
        {
            string strError = null;
            RtmpMessage_CommandAmf0 response;
            RtmpParameter_Number streamIdParam = null;
            RtmpStream stream = null;
            string res;

            // Make the request

            RtmpMessage_CommandAmf0 msgCreateStreamReq = RtmpMessage_CommandAmf0.Build_NetConnection_CreateStream(this);

            try
            {
                response = SendMessageAndWaitEx(msgCreateStreamReq, true);
                if (response.Parameters.Count >= 4 && response.Parameters[3].AmfDataType == RtmpParameter.eAmfDataType.Number)
                {
                    res = null;
                    if (response.Parameters[0].AmfDataType == RtmpParameter.eAmfDataType.CharString)
                    {
                        res = ((RtmpParameter_String)response.Parameters[0]).Data;
                    }
                    if (string.Compare(res, RtmpMessage.CommandResult_Result, false) == 0)
                    {
                        streamIdParam = (RtmpParameter_Number)response.Parameters[3];

                        // The AMF number is a double, and the cast truncates it; 1.0 becomes
                        // stream id 1.
                        uint uiStreamId = (uint)streamIdParam.Data;

                        // The stream is added to the list before the event fires, so the worker
                        // can already route its messages.
                        stream = new RtmpStream(this, uiStreamId);

                        // Add to our collection of open/live streams
                        lock (m_Streams) m_Streams.Add(stream);
                    }
                    else if (string.Compare(res, RtmpMessage.CommandResult_Error, false) == 0)
                    {
                        strError = string.Format("Failed to createStream.  Server response follows:  {0}",
                                                    response.Parameters[3].ToString(RtmpParameter.eToStringFormat.FullSingleLine));
                    }
                    else
                    {
                        strError = string.Format("Expected _result or _error in first parameter from server.  Parameters are as follows: {0}",
                                response.Parameters.ToString(RtmpParameter.eToStringFormat.FullSingleLine));
                    }
                }
                else
                {
                    strError = string.Format("Expected number in last parameter from server.  Parameters are as follows: {0}",
                                response.Parameters.ToString(RtmpParameter.eToStringFormat.FullSingleLine));
                }
            }
            catch (Exception ex)
            {
                strError = string.Format("Failed to create stream.  {0}", ex.Message);
            }

            if (strError == null)
            {
                strError = IsValid();
            }

            if (strError == null)
            {
                if (m_rtmpClient.EventsEnabled)
                {
                    // fire off that we've connected
                    RtmpEventArgs rtmpEventArgs = RtmpEventArgs.ConstructSteamUpdate(RtmpEventArgs.eHint.StreamOpened, stream, null);
                    m_rtmpClient.FireMessage(rtmpEventArgs);
                }
            }

            if (strError != null)
                throw new System.ApplicationException(strError);

            return stream;
        }

        /// <summary>
        /// Registers a stream id locally as Streaming without sending any command. A negative id
        /// becomes a large uint; -1 becomes 4294967295.
        /// </summary>
        public RtmpStream MountStream(int iStreamId)
        {
            string strError = null;
            RtmpStream stream = null;

            try
            {
                lock (m_Streams)
                {
                    for (int i = 0; i < m_Streams.Count; i++)
                    {
                        // Any entry with the same id blocks the mount, including streams already
                        // marked closed.
                        if (m_Streams[i].StreamId == (uint)iStreamId)
                        {
                            strError = string.Format("Stream with Id {0} is already created or mounted.", iStreamId);
                            break;
                        }
                    }

                    if (strError == null)
                    {
                        stream = new RtmpStream(this, (uint)iStreamId);
                        stream.State = RtmpStream.eState.Streaming;
                        m_Streams.Add(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                strError = string.Format("Failed to mount stream.  {0}", ex.Message);
            }

            if (strError == null)
            {
                strError = IsValid();
            }

            if (strError != null)
                throw new System.ApplicationException(strError);

            return stream;
        }

        /// <summary>
        /// Replaces any earlier callback. oParam is passed unchanged to every call.
        /// </summary>
        public void RegisterAutomaticStreamMountingCallback(AutomaticStreamMountingCallbackDelegate fnCallback, object oParam)
        {
            m_fnAutoMountCallback = fnCallback;
            m_oAutoMountCallbackParam = oParam;
        }

        internal void PlayStream(RtmpStream stream, string strStreamName, double dblStart, double dblDuration)
        {
            string strError = IsValid();

            if (strError == null)
            {
                string res;
                RtmpMessage_CommandAmf0 responseMsg;

                RtmpMessage_CommandAmf0 msgPlay =
                    RtmpMessage_CommandAmf0.Build_NetStream_Play(this, stream.StreamId, strStreamName, dblStart, dblDuration);

                try
                {
                    // Mount filter
                    m_msgFilter.SetupForResponseTo(msgPlay, true);
                    // The filter has no rule for play replies, so any reply with four parameters
                    // is queued and checked here.
                    m_msgFilter.ParamCount = 4; // the filter doesnt know what a valid play result looks like, look for 4 params
                    m_msgFilter.Enabled = true;

                    // Request Play
                    SendMessage(msgPlay);

                    // Loop until we get a Play.Start/Play.Failed
                    int ms = Environment.TickCount + (int)m_uiResponseTimeout;
                    while (true)
                    {
                        // The deadline is checked before the queue, so a reply that arrives
                        // exactly at the deadline is not looked at.
                        if (Environment.TickCount >= ms)
                        {
                            // timeout, dont wait forever
                            strError = "Timeout waiting for response.";
                            break;
                        }

                        // Check the connection is still valid
                        strError = IsValid();
                        if (strError != null)
                        {
                            break;
                        }

                        // See if we got a stream response
                        if (!m_msgFilter.IsMsgListEmpty())
                        {
                            // Received messages, check the messages for our expected result
                            RtmpMessage msgResult = m_msgFilter.RemoveTop();

                            // Messages that are not commands, or that carry no NetStream status,
                            // are dropped, and the loop goes on waiting.
                            if (msgResult.IsCommandAmf0)
                            {
                                responseMsg = (RtmpMessage_CommandAmf0)msgResult;

                                res = responseMsg.GetNetStreamResponse();
                                if (res != null)
                                {
                                    if (string.Compare(res, "NetStream.Play.Start", false) == 0)
                                    {
                                        // Success!
                                        break;
                                    }
                                    else if (string.Compare(res, "NetStream.Play.Reset", false) == 0 ||
                                            string.Compare(res, "NetStream.Play.Stop", false) == 0)
                                    {
                                        // ignore, FMLE2 likes to send 3 of these in a row
                                        // PlayReset happens at same time as PlayStart (within reason, or at least queued close enough together)
                                    }
                                    else if (string.Compare(res, "NetStream.Play.Failed", false) == 0 ||
                                        string.Compare(res, "NetStream.Failed", false) == 0)
                                    {
                                        strError = string.Format("Failed to play stream.  Server response follows:  {0}",
                                            responseMsg.Parameters[3].ToString(RtmpParameter.eToStringFormat.FullSingleLine));
                                        break;
                                    }
                                    else if (string.Compare(res, "NetStream.Play.StreamNotFound", false) == 0)
                                    {
                                        strError = string.Format("Failed to play stream.  Stream not found.  Server response follows:  {0}",
                                            responseMsg.Parameters[3].ToString(RtmpParameter.eToStringFormat.FullSingleLine));
                                        break;
                                    }
                                    else
                                    {
                                        strError = string.Format("Unexpected response ({0}) to play stream request.  Server response follows:  {1}",
                                            res, responseMsg.Parameters[3].ToString(RtmpParameter.eToStringFormat.FullSingleLine));
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The loop sleeps only when the queue is empty, so queued replies are
                            // drained without delay.
                            System.Threading.Thread.Sleep(50);
                        }
                    }
                }
                catch (Exception ex)
                {
                    strError = string.Format("Failed to play stream.  {0}", ex.Message);
                }
                finally
                {
                    // uh-uh, interested now in _any_ relevant messages being processed / collected in the msglist
                    m_msgFilter.Enabled = false;
                }
            }

            if (strError != null)
                throw new System.ApplicationException(strError);
        }

        /// <summary>
        /// The message is sent without waiting for any reply. Failures come only from the stream's
        /// own validity check or from the send.
        /// </summary>
        internal void PauseStream(RtmpStream stream, bool bPause, double dblTicks)
        {
            string strError = stream.IsValid();

            if (strError == null)
            {
                RtmpMessage_CommandAmf0 msgPause =
                    RtmpMessage_CommandAmf0.Build_NetStream_Pause(this, stream.StreamId, bPause, dblTicks);

                try
                {
                    SendMessage(msgPause);
                }
                catch (Exception ex)
                {
                    strError = string.Format("Failed to pause stream.  {0}", ex.Message);
                }
                finally
                {
                    // uh-uh, interested now in _any_ relevant messages being processed / collected in the msglist
                    m_msgFilter.Enabled = false;
                }
            }

            if (strError != null)
                throw new System.ApplicationException(strError);
        }

        /// <summary>
        /// The message is sent without waiting for any reply, the same as pause.
        /// </summary>
        internal void SeekStream(RtmpStream stream, double dblTicks)
        {
            string strError = stream.IsValid();

            if (strError == null)
            {
                RtmpMessage_CommandAmf0 msgSeek =
                    RtmpMessage_CommandAmf0.Build_NetStream_Seek(this, stream.StreamId, dblTicks);

                try
                {
                    SendMessage(msgSeek);
                }
                catch (Exception ex)
                {
                    strError = string.Format("Failed to seek stream.  {0}", ex.Message);
                }
                finally
                {
                    // uh-uh, interested now in _any_ relevant messages being processed / collected in the msglist
                    m_msgFilter.Enabled = false;
                }
            }

            if (strError != null)
                throw new System.ApplicationException(strError);
        }

        internal void DeleteStream(RtmpStream stream)
        {
            string strError = stream.IsValid();

            if (strError == null)
            {
                RtmpMessage_CommandAmf0 msgDelete =
                    RtmpMessage_CommandAmf0.Build_NetStream_DeleteStream(this, stream.StreamId);

                try
                {
                    // If the send throws, the stream keeps its previous state and stays in the
                    // list.
                    SendMessage(msgDelete);

                    // remove from our collection
                    stream.State = RtmpStream.eState.Closed;
                    if (m_rtmpClient.EventsEnabled)
                    {
                        // fire off that we've closed
                        RtmpEventArgs rtmpEventArgs = RtmpEventArgs.ConstructSteamUpdate(RtmpEventArgs.eHint.StreamClosed, stream, null);
                        m_rtmpClient.FireMessage(rtmpEventArgs);
                    }

                    // It is removed only after the closed event, so handlers still see the stream
                    // in its closed state.
                    lock (m_Streams) m_Streams.Remove(stream);
                }
                catch (Exception ex)
                {
                    strError = string.Format("Failed to destroy stream.  {0}", ex.Message);
                }
            }

            if (strError != null)
                throw new System.ApplicationException(strError);
        }

        /// <summary>
        /// Sent as a control message on this stream. Nothing waits for a reply.
        /// </summary>
        internal void SetStreamBufferSize(RtmpStream stream, uint uiTicks)
        {
            string strError = stream.IsValid();

            if (strError == null)
            {
                RtmpMessage_Control msgBuffer =
                    RtmpMessage_Control.Build_SetBufferSize(this, stream.StreamId, uiTicks);

                try
                {
                    SendMessage(msgBuffer);
                }
                catch (Exception ex)
                {
                    strError = string.Format("Failed to set stream buffer size.  {0}", ex.Message);
                }
            }

            if (strError != null)
                throw new System.ApplicationException(strError);
        }

        internal void Subscribe(RtmpStream stream, string strStream, bool bSubscribe)
        {
            string strError = stream.IsValid();

            if (strError == null)
            {
                RtmpMessage_CommandAmf0 msgSubscribe =
                    RtmpMessage_CommandAmf0.Build_NetConnection_FCSubscribe(this, stream.StreamId, strStream, bSubscribe);

                try
                {
                    // we're not really worried about what the result is here
                    SendMessageAndWaitEx(msgSubscribe, true);
                }
                catch (Exception ex)
                {
                    strError = string.Format("Stream subscription failed.  {0}", ex.Message);
                }
            }

            if (strError != null)
                throw new System.ApplicationException(strError);
        }

        /// <summary>
        /// This is an "Advanced" RTMP command, not widely used, but used for bandwidth throughput measurements
        /// </summary>
        /// <param name="uiValue"></param>
        public void SetWindowsAckSize(uint uiValue)
        {
            string strError = null;

            if (strError == null)
            {
                // Make and send message, record value locally

                RtmpMessage_WindowAckSize msg = RtmpMessage_WindowAckSize.Build(this, uiValue);

                try
                {
                    SendMessage(msg);

                    // The window and ack point change only after a successful send. A later
                    // WindowAckSize from the server overwrites the same two fields.
                    m_uiWindowSizeBytes = uiValue;
                    m_uiNextDataAckBytes = uiValue;
                }
                catch (Exception ex)
                {
                    strError = string.Format("Failed to set WindowsAckSize.  {0}", ex.Message);
                }
            }

            if (strError != null)
                throw new System.ApplicationException(strError);
        }
    }
}
