/*
 * Exercises RtmpClient and RtmpConnection against two servers: a real nginx instance shared
 * through the "nginx" collection fixture, and a ScriptedPeer that plays the server side byte by
 * byte so that bad handshakes, resets, pings and crafted replies can be produced. A Recorder
 * subscribed to StatusChanged lets a test wait for connection events in order. Replies the client
 * blocks on are sent from a Task, so that the peer can answer while the test thread waits inside
 * the call.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using QuaneLix;
using Xunit;

// Connect, connect to an application, send any command.
[Collection("nginx")]
public class ConnectionTests
{
    /// <summary>
    /// Supplies the nginx port, the TcUrl and a Connect helper used across these tests.
    /// </summary>
    private readonly NginxFixture m_nginx;

    public ConnectionTests(NginxFixture nginx)
    {
        m_nginx = nginx;
    }

    /// <summary>
    /// Fixes every capability and codec argument, so that each caller varies only the application
    /// name.
    /// </summary>
    private static void _connectToApplication(RtmpConnection conn, string strApp)
    {
        conn.ConnectToApplication(strApp, RtmpClient.DummyFlashVersion, null, null, false, RtmpConnection.eCaps.DefaultCaps,
            RtmpConnection.eAudioCodec.SUPPORT_SND_ALL, RtmpConnection.eVideoCodec.SUPPORT_VID_ALL,
            RtmpConnection.eVideoFunction.SUPPORT_VID_NOT_SPECIFIED, null);
    }

    [Fact]
    public void HandshakeWithNginxOpensTheConnection()
    {
        Recorder recorder = new Recorder();
        using (RtmpClient client = new RtmpClient(null))
        {
            client.StatusChanged += recorder.OnEvent;
            RtmpConnection conn = client.CreateConnection("127.0.0.1", m_nginx.Port, RtmpConnection.eProtocol.RTMP, RtmpConnection.eBehaviourFlags.Default);
            recorder.WaitForEvent(RtmpEventArgs.eHint.ConnectionOpened);
            // IsValid returns null for a healthy connection and a reason string otherwise.
            Assert.Null(conn.IsValid());
        }
        // The close event is awaited after the using block, because disposing the client is what
        // closes the connection.
        recorder.WaitForEvent(RtmpEventArgs.eHint.ConnectionClosed);
    }

    [Fact]
    public void RefusedPortAndBadS0Throw()
    {
        // Binding to port 0 and stopping at once yields a port that nothing listens on, so the
        // connect below is refused.
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        uint uiClosedPort = (uint)((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        Recorder recorder = new Recorder();
        using (RtmpClient client = new RtmpClient(null))
        {
            client.StatusChanged += recorder.OnEvent;
            Assert.Contains("refused", Assert.Throws<SocketException>(() =>
                client.CreateConnection("127.0.0.1", uiClosedPort, RtmpConnection.eProtocol.RTMP, RtmpConnection.eBehaviourFlags.Default)).Message);

            // The third Connect argument is the S0 byte the peer answers with; 6 differs from the
            // expected 3.
            using (ScriptedPeer peer = new ScriptedPeer())
                Assert.Equal("Unexpected S0 (6) from server. Expected 3", Assert.Throws<ApplicationException>(() =>
                    peer.Connect(client, RtmpConnection.eBehaviourFlags.Default, 6)).Message);

            // Told to ignore handshake errors, the same answer opens the connection; S1 and S2
            // are left unread, and the worker trips on them.
            recorder.Clear();
            using (ScriptedPeer peer = new ScriptedPeer())
            {
                peer.Connect(client, RtmpConnection.eBehaviourFlags.SendHandshakeButIgnoreHandshakeErrors, 6);
                recorder.WaitForEvent(RtmpEventArgs.eHint.ConnectionOpened);
                recorder.WaitForEvent(RtmpEventArgs.eHint.TrippedError);
                recorder.WaitForEvent(RtmpEventArgs.eHint.ConnectionClosed);
            }
        }
    }

    [Fact]
    public void AResetFromThePeerClosesTheConnection()
    {
        Recorder recorder = new Recorder();
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            client.StatusChanged += recorder.OnEvent;
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.Default);
            // An abrupt reset from the peer must surface both as a close event and in IsValid.
            peer.Reset();
            recorder.WaitForEvent(RtmpEventArgs.eHint.ConnectionClosed);
            Assert.Equal("Socket connection has been lost.", conn.IsValid());
        }
    }

    [Fact]
    public void WithoutHandshakeTheWorkerReadsAtOnce()
    {
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            // AutoPingPong lets the worker answer pings on its own, and with no handshake sent the
            // first bytes on the wire are the worker's.
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.DoNotSendHandshake | RtmpConnection.eBehaviourFlags.AutoPingPong);
            // A send that fails leaves the socket free for the worker's pong.
            Assert.Throws<ArgumentNullException>(() => conn.SendMessage(RtmpMessage_CommandAmf0.Build_NetStream_GetStreamLength(conn, null)));
            // The client should echo 4242, which is 0x1092 in the last two bytes of its reply.
            peer.Send(new RtmpMessage_Control(2, 0, 0) { ControlCode = RtmpMessage_Control.eControlCode.PING_REQUEST, PingTime = 4242 });

            // The first bytes from the client are its pong, not C0.
            Assert.Equal(new byte[] { 0, 7, 0, 0, 0x10, 0x92 }, peer.Read(RtmpMessage.eMsgType.Control));
        }
    }

    [Fact]
    public void ConnectsToTheVodApplicationBothWays()
    {
        using (RtmpClient client = new RtmpClient(null))
        {
            // The fixture helper and the explicit command built below should both reach the same
            // valid state.
            Assert.Null(m_nginx.Connect(client, RtmpConnection.eBehaviourFlags.Default).IsValid());

            RtmpConnection conn = client.CreateConnection("127.0.0.1", m_nginx.Port, RtmpConnection.eProtocol.RTMP, RtmpConnection.eBehaviourFlags.Default);
            // This overload takes a ready-built connect command, which here carries the fixture's
            // TcUrl and narrower codec flags.
            conn.ConnectToApplication(RtmpMessage_CommandAmf0.Build_NetConnection_Connect(conn, "vod", RtmpClient.DummyFlashVersion, null,
                m_nginx.TcUrl, false, RtmpConnection.eCaps.NotSpecified, RtmpConnection.eAudioCodec.SUPPORT_SND_MP3,
                RtmpConnection.eVideoCodec.SUPPORT_VID_SORENSON, RtmpConnection.eVideoFunction.SUPPORT_VID_NOT_SPECIFIED, null));
            Assert.Null(conn.IsValid());

            // nginx drops a connection to an application it does not have.
            RtmpConnection unknown = client.CreateConnection("127.0.0.1", m_nginx.Port, RtmpConnection.eProtocol.RTMP, RtmpConnection.eBehaviourFlags.Default);
            Assert.Equal("Failed to connect to stream application.  Socket connection has been lost.",
                Assert.Throws<ApplicationException>(() => _connectToApplication(unknown, "nosuchapp")).Message);
        }
    }

    [Fact]
    public void AnErrorReplyFailsWithTheServersText()
    {
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.Default);
            RtmpParameter_Object info = new RtmpParameter_Object(null);
            info.Parameters.Add(new RtmpParameter_String("description", "No such room."));
            // Reply runs on another thread because _connectToApplication blocks until an answer
            // arrives; the reply's result holds the command it answered.
            Task<RtmpParameterList> reply = Task.Run(() => peer.Reply("_error", info));

            ApplicationException ex = Assert.Throws<ApplicationException>(() => _connectToApplication(conn, "room"));
            // The server's info object is appended to the error text in its single-line form.
            Assert.Equal("Failed to connect to server.  Server response follows:  OBJECT Children=1 STRING description=\"No such room.\"", ex.Message);
            Assert.Equal("connect", ((RtmpParameter_String)reply.Result[0]).Data);
        }
    }

    [Fact]
    public void SendMessageAndWaitReturnsTheReplyToItsRequest()
    {
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.Default);
            RtmpMessage_CommandAmf0 request = RtmpMessage_CommandAmf0.Build_NetStream_GetStreamLength(conn, "clip");
            // Parameter 1 of a command is its transaction id, which the reply must echo.
            double dblId = ((RtmpParameter_Number)request.Parameters[1]).Data;

            Task answer = Task.Run(() =>
            {
                // The request is read off first, so both replies arrive after it.
                peer.ReadCommand();
                // A reply to another transaction comes first and is passed over.
                foreach (double dblReplyId in new[] { dblId + 1, dblId })
                {
                    RtmpMessage_CommandAmf0 reply = new RtmpMessage_CommandAmf0(3, 0, 0);
                    // The value is ten times the id, so the assertion can tell which reply was
                    // returned.
                    reply.Parameters.AddRange(new RtmpParameter[] { new RtmpParameter_String(null, "_result"),
                        new RtmpParameter_Number(null, dblReplyId), new RtmpParameter_Null(null), new RtmpParameter_Number(null, dblReplyId * 10) });
                    peer.Send(reply);
                }
            });

            RtmpMessage_CommandAmf0 response = conn.SendMessageAndWait(request);
            Assert.Equal(dblId * 10, ((RtmpParameter_Number)response.Parameters[3]).Data);
            // Waiting on the task rethrows any failure from the peer side.
            answer.Wait();
        }
    }

    [Fact]
    public void ACommandNginxDoesNotAnswerTimesOut()
    {
        using (RtmpClient client = new RtmpClient(null))
        {
            RtmpConnection conn = m_nginx.Connect(client, RtmpConnection.eBehaviourFlags.Default);
            // A short timeout keeps the test quick, since nginx never answers this command.
            conn.ResponseTimeout = 500;
            Assert.Equal("Timeout waiting for command response.", Assert.Throws<ApplicationException>(() =>
                conn.SendMessageAndWait(RtmpMessage_CommandAmf0.Build_NetStream_CheckBandwidth(conn))).Message);
        }
    }
}
