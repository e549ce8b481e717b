/*
 * Carries one StatusChanged notification. Each static factory fills only the fields that go with
 * its hint and leaves the rest null. Handlers test Hint with a bitwise AND, since stream hints may
 * be combined.
 */
using System;

namespace QuaneLix
{
    /// <summary>
    /// Data of RtmpClient.StatusChanged: what happened (Hint), and the stream, message and error
    /// text that go with it where there are any.
    /// </summary>
    public class RtmpEventArgs : EventArgs
    {
        /// <summary>
        /// Stream hints can be OR-ed: IncomingMetaData comes together with a state hint when one
        /// message changes both.
        /// </summary>
        [Flags]
        public enum eHint : uint
        {
            /// <summary>
            /// Every other member is a single bit, so any OR of them can be told apart by masking.
            /// </summary>
            None = 0x0000,

            ConnectionOpened = 0x0001,
            ConnectionClosed = 0x0002,

            StreamOpened = 0x0004,
            StreamClosed = 0x0008,
            StreamBegin = 0x0010,
            StreamStopped = 0x0020,
            StreamPaused = 0x0040,
            StreamReset = 0x0080,
            IncomingMetaData = 0x0100,

            /// <summary>
            /// These four are each set alone, by their own factory.
            /// </summary>
            PingsExchanged = 0x0200,
            ReceivedDataAck = 0x0400,
            CannotTranslateMsg = 0x0800,
            TrippedError = 0x1000
        }

        private eHint m_Hint;
        private RtmpStream m_Stream;
        private RtmpMessage m_Message;
        private string m_strErrorText;

        public eHint Hint { get { return m_Hint; } }
        public RtmpStream Stream { get { return m_Stream; } }
        public RtmpMessage Message { get { return m_Message; } }
        public string ErrorText { get { return m_strErrorText; } }

        /// <summary>
        /// Private, so instances come only from the factories below.
        /// </summary>
        private RtmpEventArgs(eHint hint, RtmpStream stream, RtmpMessage msg, string strErrorText)
        {
            m_Hint = hint;
            m_Stream = stream;
            m_Message = msg;
            m_strErrorText = strErrorText;
        }

        #region Statics

        /// <summary>
        /// Connection updates carry no stream, message or error text.
        /// </summary>
        public static RtmpEventArgs ConstructConnectionUpdate(eHint hint)
        {
            return new RtmpEventArgs(hint, null, null, null);
        }

        /// <summary>
        /// The hint may be OR-ed, for example IncomingMetaData together with a state hint from the
        /// same message.
        /// </summary>
        public static RtmpEventArgs ConstructSteamUpdate(eHint hint, RtmpStream stream, RtmpMessage msg)
        {
            return new RtmpEventArgs(hint, stream, msg, null);
        }

        public static RtmpEventArgs ConstructPingsExchanged()
        {
            return new RtmpEventArgs(eHint.PingsExchanged, null, null, null);
        }

        public static RtmpEventArgs ConstructReceivedDataAck()
        {
            return new RtmpEventArgs(eHint.ReceivedDataAck, null, null, null);
        }

        public static RtmpEventArgs ConstructCannotTranslateMsg(RtmpStream stream, RtmpMessage msg)
        {
            return new RtmpEventArgs(eHint.CannotTranslateMsg, stream, msg, null);
        }

        /// <summary>
        /// The only factory that sets ErrorText; the example program prints it when it is not null.
        /// </summary>
        public static RtmpEventArgs ConstructTrippedError(string strErrorText)
        {
            return new RtmpEventArgs(eHint.TrippedError, null, null, strErrorText);
        }

        #endregion
    }
}
