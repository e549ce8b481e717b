using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using QuaneLix;

/// <summary>
/// A scripted RTMP peer on a loopback port, for what nginx-rtmp never sends: it answers the
/// handshake, writes bytes built with the library's own message classes and reads what the client
/// sends back. Dispose the client first, so that the peer never closes on unread bytes.
/// </summary>
sealed class ScriptedPeer : IDisposable
{
    private readonly TcpListener m_listener;
    private Socket m_socket;
    // The client reads and writes at the chunk size that this side last announced.
    private uint m_uiChunkSize = 128;

    public ScriptedPeer()
    {
        m_listener = new TcpListener(IPAddress.Loopback, 0);
        m_listener.Start();
    }

    public uint Port { get { return (uint)((IPEndPoint)m_listener.LocalEndpoint).Port; } }

    /// <summary>
    /// Creates the client's connection while this side accepts it, answering the handshake with
    /// S0 = bS0 (3 is right) unless the flags skip it.
    /// </summary>
    public RtmpConnection Connect(RtmpClient client, RtmpConnection.eBehaviourFlags flags, byte bS0 = 3)
    {
        bool bHandshake = (flags & RtmpConnection.eBehaviourFlags.DoNotSendHandshake) == 0;
        Task accept = Task.Run(() => _accept(bHandshake, bS0));
        try
        {
            return client.CreateConnection("127.0.0.1", Port, RtmpConnection.eProtocol.RTMP, flags);
        }
        finally
        {
            accept.Wait(10000);
        }
    }

    private void _accept(bool bHandshake, byte bS0)
    {
        m_socket = m_listener.AcceptSocket();
        m_socket.ReceiveTimeout = 10000;
        if (!bHandshake)
            return;

        // S1 is zeros, S2 echoes C1; C2 comes only from a client that accepted S0.
        byte[] c01 = ReadExactly(1 + 1536);
        byte[] s012 = new byte[1 + 2 * 1536];
        s012[0] = bS0;
        Array.Copy(c01, 1, s012, 1 + 1536, 1536);
        m_socket.Send(s012);
        if (bS0 == 3)
            ReadExactly(1536);
    }

    public void Send(RtmpMessage msg)
    {
        m_socket.Send(msg.ToBuffer(m_uiChunkSize));
        if (msg.IsSetChunkSize)
            m_uiChunkSize = ((RtmpMessage_SetChunkSize)msg).Value;
    }

    public void Send(byte[] bytes)
    {
        m_socket.Send(bytes);
    }

    public byte[] ReadExactly(int iCount)
    {
        byte[] buffer = new byte[iCount];
        for (int iRead = 0; iRead < iCount; )
        {
            int iLen = m_socket.Receive(buffer, iRead, iCount - iRead, SocketFlags.None);
            if (iLen == 0)
                throw new InvalidOperationException("The client closed the connection.");
            iRead += iLen;
        }
        return buffer;
    }

    /// <summary>
    /// Reads the client's messages until one of this type, and returns its payload. The client
    /// starts every message with a format 0 or 1 header and continues it in format 3 chunks.
    /// </summary>
    public byte[] Read(RtmpMessage.eMsgType msgType)
    {
        while (true)
        {
            int iFormat = ReadExactly(1)[0] >> 6;
            byte[] header = ReadExactly(iFormat == 0 ? 11 : 7);
            int iSize = (header[3] << 16) | (header[4] << 8) | header[5];

            byte[] payload = new byte[iSize];
            for (int iDone = 0; iDone < iSize; )
            {
                if (iDone > 0)
                    ReadExactly(1);
                int iChunk = Math.Min(iSize - iDone, (int)m_uiChunkSize);
                Array.Copy(ReadExactly(iChunk), 0, payload, iDone, iChunk);
                iDone += iChunk;
            }

            if ((RtmpMessage.eMsgType)header[6] == msgType)
                return payload;
        }
    }

    public RtmpParameterList ReadCommand()
    {
        return RtmpParameterList.ParseAmf0Buffer(Read(RtmpMessage.eMsgType.Command_AMF0));
    }

    /// <summary>
    /// Answers the client's next command with strResult, its transaction id, null and the values.
    /// </summary>
    public RtmpParameterList Reply(string strResult, params RtmpParameter[] values)
    {
        RtmpParameterList request = ReadCommand();
        RtmpMessage_CommandAmf0 reply = new RtmpMessage_CommandAmf0(3, 0, 0);
        reply.Parameters.Add(new RtmpParameter_String(null, strResult));
        reply.Parameters.Add(request[1]);
        reply.Parameters.Add(new RtmpParameter_Null(null));
        reply.Parameters.AddRange(values);
        Send(reply);
        return request;
    }

    /// <summary>
    /// Drops the connection with a reset instead of a close.
    /// </summary>
    public void Reset()
    {
        m_socket.LingerState = new LingerOption(true, 0);
        m_socket.Close();
    }

    public void Dispose()
    {
        if (m_socket != null)
            m_socket.Close();
        m_listener.Stop();
    }
}
