/*
 * Drives RtmpClient, RtmpConnection and RtmpStream against a shared nginx fixture and against a
 * ScriptedPeer that sends hand-built messages. Each test routes StatusChanged, a stream's
 * pre-processing callback, or both into a Recorder, then calls the client and waits for the hints
 * or messages it expects before asserting on them. Recorder.Clear before each step keeps a later
 * wait from matching an event left over from the step before.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaneLix;
using Xunit;

// Open and play a stream, control a stream.
[Collection("nginx")]
public class StreamTests
{
    /// <summary>
    /// xUnit hands in the fixture of the "nginx" collection, so every test here uses the same
    /// server.
    /// </summary>
    private readonly NginxFixture m_nginx;

    public StreamTests(NginxFixture nginx)
    {
        m_nginx = nginx;
    }

    [Fact]
    public void PlaysTheClipIntoTheFilteredCallback()
    {
        Recorder recorder = new Recorder();
        object oTag = new object();
        using (RtmpClient client = new RtmpClient(null))
        {
            client.StatusChanged += recorder.OnEvent;
            RtmpConnection conn = m_nginx.Connect(client, RtmpConnection.eBehaviourFlags.AutoPingPong);
            RtmpStream stream = conn.CreateStream();
            Assert.Equal(1u, stream.StreamId);

            // Only audio and AMF0 metadata reach recorder.OnMessage, and oTag comes back with
            // every call; the asserts after the using block check both.
            stream.RegisterForPreProcessing(recorder.OnMessage, oTag, RtmpStream.eCallbackFilterFlags.AudioData | RtmpStream.eCallbackFilterFlags.MetaData_AMF0);
            stream.SetBufferSize(60000);
            stream.Play(RtmpStream.StreamNameFormatter("clip.flv", RtmpStream.eFileType.FLV), 0, RtmpStream.SpecialDurationValue_PlayAll);
            // Waiting for StreamStopped ensures the recorder holds every message of the clip
            // before the client is disposed and the asserts run.
            recorder.WaitForEvent(RtmpEventArgs.eHint.StreamStopped);

            // nginx plays one stream a connection.
            RtmpStream missing = m_nginx.Connect(client, RtmpConnection.eBehaviourFlags.Default).CreateStream();
            // A play that nginx refuses surfaces as an ApplicationException carrying the server's
            // text.
            Assert.Contains("Stream not found", Assert.Throws<ApplicationException>(() => missing.Play("nosuch", 0, -1)).Message);

            // A play command longer than 128 bytes goes out in chunks of the client's size, not
            // of the 4096 that nginx announced for its own messages.
            string strLong = new string('x', 150);
            File.Copy(m_nginx.ClipPath, Path.Combine(Path.GetDirectoryName(m_nginx.ClipPath), strLong + ".flv"), true);
            m_nginx.Connect(client, RtmpConnection.eBehaviourFlags.Default).CreateStream().Play(strLong, 0, -1);
        }

        // The clip's audio arrives in order, with payloads equal to TestMedia.AudioPayload(0)
        // through AudioPayload(99).
        Assert.Equal(Enumerable.Range(0, 100).Select(i => TestMedia.AudioPayload(i)),
            recorder.Messages.OfType<RtmpMessage_AudioData>().Select(m => m.Data));
        Assert.DoesNotContain(recorder.Messages, m => m.IsVideoData || m.IsCommandAmf0 || m.IsControl);
        Assert.All(recorder.Tags, t => Assert.Same(oTag, t));

        // PingsExchanged is dropped because AutoPingPong can raise it anywhere in the sequence.
        RtmpEventArgs.eHint[] hints = recorder.Events.Select(e => e.Hint).Where(h => h != RtmpEventArgs.eHint.PingsExchanged).ToArray();
        Assert.Equal(new[] { RtmpEventArgs.eHint.ConnectionOpened, RtmpEventArgs.eHint.StreamOpened, RtmpEventArgs.eHint.StreamBegin }, hints.Take(3).ToArray());
        // The metadata event is found by its message text, then its hint and stream id are
        // checked.
        RtmpEventArgs metaData = recorder.Events.First(e => e.Message != null && e.Message.ToString(RtmpMessage.eToStringFormat.FullSingleLine).Contains("onMetaData"));
        Assert.Equal(RtmpEventArgs.eHint.IncomingMetaData, metaData.Hint);
        Assert.Equal(1u, metaData.Stream.StreamId);
        Assert.Contains(RtmpEventArgs.eHint.StreamStopped, hints);
    }

    [Fact]
    public void PauseSeekAndCloseFollowNginx()
    {
        Recorder recorder = new Recorder();
        RtmpClient client = new RtmpClient(null);
        client.StatusChanged += recorder.OnEvent;
        RtmpConnection conn = m_nginx.Connect(client, RtmpConnection.eBehaviourFlags.AutoPingPong);
        RtmpStream stream = conn.CreateStream();
        stream.RegisterForPreProcessing(recorder.OnMessage, null, RtmpStream.eCallbackFilterFlags.Command_AMF0);

        // With a buffer of a minute nginx sends the 4 s clip at once; by default it keeps about
        // 2 s ahead of the clip's time.
        stream.SetBufferSize(60000);
        int iPlayTick = Environment.TickCount;
        stream.Play("clip", 0, RtmpStream.SpecialDurationValue_PlayAll);
        recorder.WaitForEvent(RtmpEventArgs.eHint.StreamStopped);
        // This bound holds only because of the 60000 ms buffer; at nginx's default pace of about 2
        // s ahead, the 4 s clip would take roughly 2 s.
        Assert.InRange(Environment.TickCount - iPlayTick, 0, 1000);

        recorder.Clear();
        stream.Pause(true, 0);
        recorder.WaitForEvent(RtmpEventArgs.eHint.StreamPaused);
        Assert.Equal(RtmpStream.eState.Paused, stream.State);

        recorder.Clear();
        stream.Pause(false, 0);
        // Resuming is confirmed by StreamBegin rather than by its own hint.
        recorder.WaitForEvent(RtmpEventArgs.eHint.StreamBegin);

        recorder.Clear();
        stream.Seek(0);
        // The seek reply is an AMF0 command, so it reaches the recorder through the Command_AMF0
        // registration above.
        recorder.WaitForMessage(m => m.ToString(RtmpMessage.eToStringFormat.FullSingleLine).Contains("NetStream.Seek.Notify"));

        recorder.Clear();
        stream.Close();
        Assert.Same(stream, recorder.WaitForEvent(RtmpEventArgs.eHint.StreamClosed).Stream);
        // IsValid returns null while usable and an explanatory text otherwise.
        Assert.Equal("Stream has been closed or deleted.", stream.IsValid());

        recorder.Clear();
        conn.Close();
        recorder.WaitForEvent(RtmpEventArgs.eHint.ConnectionClosed);

        // Disposing the client closes the connections it still has, and their streams.
        RtmpStream open = m_nginx.Connect(client, RtmpConnection.eBehaviourFlags.Default).CreateStream();
        recorder.Clear();
        client.Dispose();
        // The connection closed earlier raises nothing again, so Dispose yields exactly one stream
        // close followed by one connection close.
        Assert.Equal(new[] { RtmpEventArgs.eHint.StreamClosed, RtmpEventArgs.eHint.ConnectionClosed }, recorder.Events.Select(e => e.Hint).ToArray());
        Assert.Equal(RtmpStream.eState.Closed, open.State);
    }

    [Fact]
    public void ClosingAtOnceRaisesConnectionClosedOnceEach()
    {
        Recorder recorder = new Recorder();
        RtmpClient client = new RtmpClient(null);
        client.StatusChanged += recorder.OnEvent;
        // The test host keeps running when a worker thread dies; a program would not.
        int iUnhandled = 0;
        // This counts exceptions that escape worker threads, which the test host would otherwise
        // let pass unseen.
        UnhandledExceptionEventHandler onUnhandled = (sender, e) => Interlocked.Increment(ref iUnhandled);
        AppDomain.CurrentDomain.UnhandledException += onUnhandled;

        // Close and the worker woken by it both reach the socket's clean-up.
        for (int i = 0; i < 10; i++)
        {
            RtmpConnection conn = m_nginx.Connect(client, RtmpConnection.eBehaviourFlags.Default);
            conn.Close();
            Assert.Equal("Socket connection has been lost.", conn.IsValid());
        }
        for (int i = 0; i < 3; i++)
            m_nginx.Connect(client, RtmpConnection.eBehaviourFlags.Default);
        client.Dispose();

        // A second event from a worker would come just after.
        Thread.Sleep(500);
        AppDomain.CurrentDomain.UnhandledException -= onUnhandled;
        Assert.Equal(0, iUnhandled);
        // The 13 events are 10 from the loop plus 3 from Dispose; any connection that raised
        // ConnectionClosed twice would push the count above 13.
        Assert.Equal(13, recorder.Events.Count(e => e.Hint == RtmpEventArgs.eHint.ConnectionClosed));
    }

    [Fact]
    public void AHandlerOnTheWorkerClosesItsOwnConnection()
    {
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            ManualResetEvent closed = new ManualResetEvent(false);
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.AutoPingPong);
            // The handler runs on the connection's worker and closes that same connection; closed
            // is set only once Close has returned.
            client.StatusChanged += (sender, e) => { if (e.Hint == RtmpEventArgs.eHint.PingsExchanged) { conn.Close(); closed.Set(); } };
            peer.Send(new RtmpMessage_Control(2, 0, 0) { ControlCode = RtmpMessage_Control.eControlCode.PING_REQUEST, PingTime = 1 });
            // The 5 s wait fails if Close never returns when it is called from the worker.
            Assert.True(closed.WaitOne(5000));
        }
    }

    [Fact]
    public void MountedStreamsAndSubscribeWorkWithAScriptedPeer()
    {
        Recorder recorder = new Recorder();
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.Default);
            // MountStream attaches to stream id 5 without a createStream exchange and is Streaming
            // at once; mounting the same id again throws.
            RtmpStream mounted = conn.MountStream(5);
            Assert.Equal(RtmpStream.eState.Streaming, mounted.State);
            Assert.Throws<ApplicationException>(() => conn.MountStream(5));
            mounted.RegisterForPreProcessing(recorder.OnMessage, null, RtmpStream.eCallbackFilterFlags.AudioData);

            // STREAM_BEGIN for an id that has no stream mounts one through the callback.
            RtmpStream automatic = null;
            conn.RegisterAutomaticStreamMountingCallback((s, o) => automatic = s, null);
            // Stream 7 is unknown to the connection, so this STREAM_BEGIN triggers the mounting
            // callback.
            peer.Send(new RtmpMessage_Control(2, 0, 0) { ControlCode = RtmpMessage_Control.eControlCode.STREAM_BEGIN, StreamId = 7 });
            RtmpMessage_AudioData audio = new RtmpMessage_AudioData(4, 0, 5);
            audio.SetData(new byte[] { 0x2F, 1 }, 0, 2);
            peer.Send(audio);
            // The peer sends STREAM_BEGIN before the audio, so once the audio reaches stream 5,
            // automatic has been set.
            recorder.WaitForMessage(m => m.IsAudioData);
            Assert.Equal(7u, automatic.StreamId);
            Assert.Equal(RtmpStream.eState.Streaming, automatic.State);

            // Subscribe blocks until the peer answers with "_result", so Reply runs on another
            // task and returns the parameters of the command it received.
            Task<RtmpParameterList> reply = Task.Run(() => peer.Reply("_result"));
            mounted.Subscribe("clip", true);
            Assert.Equal("FCSubscribe", ((RtmpParameter_String)reply.Result[0]).Data);
            Assert.Equal("clip", ((RtmpParameter_String)reply.Result[3]).Data);
        }
    }

    [Fact]
    public void StreamsComeAndGoWhileTheWorkerRoutesMessages()
    {
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.Default);
            // The worker looks up stream 5 among all the others for each message.
            RtmpMessage_AudioData audio = new RtmpMessage_AudioData(4, 0, 5);
            audio.SetData(new byte[] { 0x2F, 1 }, 0, 2);
            // Each message is serialized with 128-byte chunks; repeating it 1000 times gives the
            // worker a long run of lookups for stream 5.
            byte[] flood = TestMedia.Concat(Enumerable.Repeat(audio.ToBuffer(128), 1000).ToArray());
            ManualResetEvent done = new ManualResetEvent(false);
            Task send = Task.Run(() => { while (!done.WaitOne(0)) peer.Send(flood); });
            // Up to 10 rounds, ending early if the connection fails.
            for (int k = 0; k < 10 && conn.IsValid() == null; k++)
            {
                // ToArray mounts all 100 streams, ids 100 to 199, before any is closed, so the set
                // changes in large steps while the flood is routed.
                foreach (RtmpStream stream in Enumerable.Range(100, 100).Select(i => conn.MountStream(i)).ToArray())
                    stream.Close();
            }
            done.Set();
            send.Wait();
            // The connection must still be valid after the stream set changed under the routing
            // worker.
            Assert.Null(conn.IsValid());
        }
    }
}
