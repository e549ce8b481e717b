using System;
using System.Collections.Generic;

namespace QuaneLix
{
    /// <summary>
    /// Picks out the replies to the command a caller waits for. The worker thread asks IsPass of
    /// every message and queues those that pass; the caller's thread takes them with RemoveTop.
    /// One lock guards both sides.
    /// </summary>
    internal class RtmpMessageFilter
    {
        private readonly object m_oLock = new object();
        private readonly Queue<RtmpMessage> m_msgList = new Queue<RtmpMessage>();

        private bool m_bEnabled;
        private bool m_bFirstParamIsResultOrError;
        private int m_iParamCount;
        private double m_dblTransactionId;

        /// <summary>
        /// Disabled, the filter passes nothing.
        /// </summary>
        public bool Enabled
        {
            get { return m_bEnabled; }
            set { m_bEnabled = value; }
        }

        /// <summary>
        /// Also requires the reply's first parameter to be _result or _error.
        /// </summary>
        public bool FirstParamIsResultOrError
        {
            get { return m_bFirstParamIsResultOrError; }
            set { m_bFirstParamIsResultOrError = value; }
        }

        /// <summary>
        /// Non-zero replaces the transaction rules: any AMF0 command with exactly this many
        /// parameters passes.
        /// </summary>
        public int ParamCount
        {
            get { return m_iParamCount; }
            set { m_iParamCount = value; }
        }

        /// <summary>
        /// Empties the queue and arms the filter for replies that carry the request's transaction
        /// id (its second parameter); the other rules go back to off.
        /// </summary>
        public void SetupForResponseTo(RtmpMessage_CommandAmf0 msgRequest, bool bEnable)
        {
            lock (m_oLock)
            {
                m_msgList.Clear();
                m_dblTransactionId = ((RtmpParameter_Number)msgRequest.Parameters[1]).Data;
                m_bFirstParamIsResultOrError = false;
                m_iParamCount = 0;
                m_bEnabled = bEnable;
            }
        }

        public bool IsPass(RtmpMessage msg)
        {
            lock (m_oLock)
            {
                if (!m_bEnabled || !msg.IsCommandAmf0)
                    return false;

                RtmpParameterList parameters = ((RtmpMessage_CommandAmf0)msg).Parameters;
                if (m_iParamCount > 0)
                    return (parameters.Count == m_iParamCount);

                if (parameters.Count < 2 ||
                    parameters[1].AmfDataType != RtmpParameter.eAmfDataType.Number ||
                    ((RtmpParameter_Number)parameters[1]).Data != m_dblTransactionId)
                    return false;

                if (!m_bFirstParamIsResultOrError)
                    return true;

                string strFirst = (parameters[0].AmfDataType == RtmpParameter.eAmfDataType.CharString) ?
                    ((RtmpParameter_String)parameters[0]).Data : null;
                return (strFirst == RtmpMessage.CommandResult_Result || strFirst == RtmpMessage.CommandResult_Error);
            }
        }

        public void Add(RtmpMessage msg)
        {
            lock (m_oLock)
            {
                m_msgList.Enqueue(msg);
            }
        }

        public bool IsMsgListEmpty()
        {
            lock (m_oLock)
            {
                return (m_msgList.Count == 0);
            }
        }

        /// <summary>
        /// Takes the oldest queued reply.
        /// </summary>
        public RtmpMessage RemoveTop()
        {
            lock (m_oLock)
            {
                return m_msgList.Dequeue();
            }
        }
    }
}
