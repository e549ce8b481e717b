/*
 * Exercises the connection's automatic housekeeping. Against the nginx fixture it checks the chunk
 * size and ping answers. Against a ScriptedPeer it sends crafted messages or raw bytes and reads
 * the client's replies off the socket. This covers window acknowledgement sizes and data acks,
 * aggregate splitting on and off, bandwidth-check replies, a server close, and how untranslatable
 * messages and an invalid message type are reported. Each test makes its own Recorder and waits on
 * it.
 */
using System;
using QuaneLix;
using Xunit;

// Connection housekeeping.
[Collection("nginx")]
public class HousekeepingTests
{
    private readonly NginxFixture m_nginx;

    public HousekeepingTests(NginxFixture nginx)
    {
        m_nginx = nginx;
    }

    /// <summary>
    /// Builds an AMF0 command on chunk stream 3 at timestamp 0 for the given target.
    /// </summary>
    private static RtmpMessage_CommandAmf0 _command(uint uiMsgTarget, params RtmpParameter[] parameters)
    {
        RtmpMessage_CommandAmf0 msg = new RtmpMessage_CommandAmf0(3, 0, uiMsgTarget);
        msg.Parameters.AddRange(parameters);
        return msg;
    }

    [Fact]
    public void NginxPingsAreAnsweredAndItsChunkSizeApplies()
    {
        Recorder recorder = new Recorder();
        using (RtmpClient client = new RtmpClient(null))
        {
            client.StatusChanged += recorder.OnEvent;
            RtmpConnection conn = m_nginx.Connect(client, RtmpConnection.eBehaviourFlags.AutoPingPong);
            // Right after connecting, the connection already uses 4096, the chunk size expected
            // from nginx.
            Assert.Equal(4096u, conn.ChunkSize);
            recorder.WaitForEvent(RtmpEventArgs.eHint.PingsExchanged, 5000);
            // IsValid returns null while the connection is sound and an error text otherwise.
            Assert.Null(conn.IsValid());
        }
    }

    [Fact]
    public void PeerBandwidthAndReceivedDataAreAcknowledged()
    {
        Recorder recorder = new Recorder();
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            client.StatusChanged += recorder.OnEvent;
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.AutoRespondToSetPeerBW | RtmpConnection.eBehaviourFlags.AutoDataAckReceivedData);

            // With AutoRespondToSetPeerBW the client answers with a WindowAckSize of the same
            // value: 2500000 is 0x002625A0, sent big-endian.
            peer.Send(new RtmpMessage_SetPeerBW(2, 0, 0) { Value = 2500000 });
            Assert.Equal(new byte[] { 0, 0x26, 0x25, 0xA0 }, peer.Read(RtmpMessage.eMsgType.WindowAckSize));

            // 1000 is 0x03E8, and it becomes the window for the client's data acks.
            conn.SetWindowsAckSize(1000);
            Assert.Equal(new byte[] { 0, 0, 0x03, 0xE8 }, peer.Read(RtmpMessage.eMsgType.WindowAckSize));

            // 13 bytes of SetPeerBW, then 3 x 434 bytes of audio (a 12-byte header, 419 bytes and
            // 3 chunk markers), pass the window of 1000.
            RtmpMessage_AudioData audio = new RtmpMessage_AudioData(4, 0, 1);
            // The 419 bytes are the 0x2F header and the padded 418-byte frame.
            audio.SetData(TestMedia.AudioPayload(1), 0, 419);
            for (int i = 0; i < 3; i++)
                peer.Send(audio);
            byte[] ack = peer.Read(RtmpMessage.eMsgType.DataAck);
            uint uiAcked = (uint)((ack[0] << 24) | (ack[1] << 16) | (ack[2] << 8) | ack[3]);
            // The acked count lies between the window and all the bytes the peer sent after the
            // handshake: 13 + 3 × 434 = 1315.
            Assert.InRange(uiAcked, 1000u, 13u + 3 * 434);
            recorder.WaitForEvent(RtmpEventArgs.eHint.ReceivedDataAck);
        }
    }

    /// <summary>
    /// Lays out one aggregate sub-message as an FLV tag: type, 3-byte size, 3-byte timestamp, an
    /// extended timestamp byte and stream id 0, then the body and the 4-byte size of header plus
    /// body. Bodies must stay under 65536 bytes because the size's top byte is always 0. For
    /// AudioPayload(0), which is 418 bytes, the size bytes are 0, 0x01, 0xA2 and the trailing size
    /// is 429.
    /// </summary>
    private static byte[] _subMessage(byte bType, uint uiTimestamp, byte[] body)
    {
        byte[] header = { bType, 0, (byte)(body.Length >> 8), (byte)body.Length,
                          (byte)(uiTimestamp >> 16), (byte)(uiTimestamp >> 8), (byte)uiTimestamp, 0, 0, 0, 0 };
        int iBack = 11 + body.Length;
        return TestMedia.Concat(header, body, new byte[] { 0, 0, (byte)(iBack >> 8), (byte)iBack });
    }

    [Fact]
    public void AggregatesAreSplitOnlyWhenAsked()
    {
        // Audio at 1000 ms and video at 1040 ms for stream id 0, inside an aggregate for stream 1
        // at 5000 ms.
        byte[] payload = TestMedia.Concat(_subMessage(8, 1000, TestMedia.AudioPayload(0)), _subMessage(9, 1040, TestMedia.VideoPayload(1)));
        // The aggregate goes on chunk stream 4 to target 1, the stream mounted below.
        RtmpMessage_Raw aggregate = new RtmpMessage_Raw(4, 5000, RtmpMessage.eMsgType.Aggregate, 1);
        aggregate.SetPayload(payload, 0, (uint)payload.Length);

        // The same aggregate is sent once with chopping and once without, each time to a fresh
        // peer and client.
        foreach (bool bChop in new[] { true, false })
        {
            Recorder recorder = new Recorder();
            using (ScriptedPeer peer = new ScriptedPeer())
            using (RtmpClient client = new RtmpClient(null))
            {
                client.StatusChanged += recorder.OnEvent;
                // Chopping splits the aggregate, and the two adjust flags move the pieces to
                // target 1 and shift their timestamps so that 1000 and 1040 become 5000 and 5040.
                RtmpConnection conn = peer.Connect(client, bChop ?
                    RtmpConnection.eBehaviourFlags.AutoChopUpAggregateMessages | RtmpConnection.eBehaviourFlags.AutoAdjustAggregatedMediaMsgTarget |
                    RtmpConnection.eBehaviourFlags.AutoAdjustAggregatedMediaTimestamps : RtmpConnection.eBehaviourFlags.Default);
                conn.MountStream(1).RegisterForPreProcessing(recorder.OnMessage, null, RtmpStream.eCallbackFilterFlags.All);
                peer.Send(aggregate);
                // Video is the last piece when chopping; otherwise the whole aggregate arrives as
                // one raw message.
                recorder.WaitForMessage(m => bChop ? m.IsVideoData : m.IsRaw);
            }

            RtmpMessage[] messages = recorder.Messages;
            if (bChop)
            {
                Assert.Equal(new uint[] { 5000, 5040 }, new[] { messages[0].Timestamp, messages[1].Timestamp });
                Assert.Equal(TestMedia.AudioPayload(0), ((RtmpMessage_AudioData)messages[0]).Data);
                Assert.Equal(TestMedia.VideoPayload(1), ((RtmpMessage_VideoData)messages[1]).Data);
            }
            else
            {
                Assert.Equal(payload, ((RtmpMessage_Raw)messages[0]).Payload);
                // An unchopped aggregate is passed on without a CannotTranslateMsg report.
                Assert.DoesNotContain(recorder.Events, e => e.Hint == RtmpEventArgs.eHint.CannotTranslateMsg);
            }
        }
    }

    [Fact]
    public void BandwidthChecksAreAnswered()
    {
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            peer.Connect(client, RtmpConnection.eBehaviourFlags.AutoRespondToBandwidthCheck);

            // onBWDone with three parameters, then onBwCheck with four; each reply counts up.
            peer.Send(_command(1, new RtmpParameter_String(null, "onBWDone"), new RtmpParameter_Number(null, 0), new RtmpParameter_Null(null)));
            // The reply is a _result whose fourth value is the counter, 0 for the first check.
            RtmpParameterList reply = peer.ReadCommand();
            Assert.Equal("STRING \"_result\"", reply[0].ToString());
            Assert.Equal(0, ((RtmpParameter_Number)reply[3]).Data);

            peer.Send(_command(1, new RtmpParameter_String(null, "onBwCheck"), new RtmpParameter_Number(null, 0), new RtmpParameter_Null(null), new RtmpParameter_Number(null, 64)));
            Assert.Equal(1, ((RtmpParameter_Number)peer.ReadCommand()[3]).Data);
        }
    }

    [Fact]
    public void TheServersCloseEndsTheConnection()
    {
        Recorder recorder = new Recorder();
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            client.StatusChanged += recorder.OnEvent;
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.Default);
            // A close command from the server on target 0 ends the connection on the client's
            // side.
            peer.Send(_command(0, new RtmpParameter_String(null, "close"), new RtmpParameter_Number(null, 0), new RtmpParameter_Null(null)));

            recorder.WaitForEvent(RtmpEventArgs.eHint.ConnectionClosed);
            Assert.Equal("Socket connection has been lost.", conn.IsValid());
        }
    }

    [Fact]
    public void UntranslatableMessagesAreReportedAndUnreadableBytesTripTheParser()
    {
        Recorder recorder = new Recorder();
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            client.StatusChanged += recorder.OnEvent;
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.Default);
            // Mounting stream 1 lets the untranslatable messages be tied to it in their events.
            RtmpStream stream = conn.MountStream(1);

            // A shared object has no class of its own, and a command whose AMF0 does not decode
            // stays raw: both come through whole.
            RtmpMessage_Raw sharedObject = new RtmpMessage_Raw(5, 0, RtmpMessage.eMsgType.SharedObject_AMF0, 1);
            sharedObject.SetPayload(new byte[] { 1, 2, 3 }, 0, 3);
            peer.Send(sharedObject);
            RtmpMessage_Raw badCommand = new RtmpMessage_Raw(5, 0, RtmpMessage.eMsgType.Command_AMF0, 1);
            // 0x02 starts an AMF0 string whose length is given as 9, but only one byte follows.
            badCommand.SetPayload(new byte[] { 2, 0, 9, (byte)'x' }, 0, 4);
            peer.Send(badCommand);

            // Type 0x0B is no RTMP message type.
            peer.Send(new byte[] { 0x05, 0, 0, 0, 0, 0, 1, 0x0B, 1, 0, 0, 0, 0xFF });

            // Type 11 is the 0x0B in the raw chunk, which is format 0 on chunk stream 5 with
            // timestamp 0, size 1, target 1 little-endian and one payload byte.
            Assert.Equal("Message type 11 on chunk stream 5 is not valid.", recorder.WaitForEvent(RtmpEventArgs.eHint.TrippedError).ErrorText);
            // After a trip, IsValid prefixes the parser's error text.
            Assert.Equal("The socket data parser has tripped.  Message type 11 on chunk stream 5 is not valid.", conn.IsValid());

            RtmpEventArgs[] cannot = Array.FindAll(recorder.Events, e => e.Hint == RtmpEventArgs.eHint.CannotTranslateMsg);
            // Both raw messages are reported, in the order they were sent.
            Assert.Equal(new[] { RtmpMessage.eMsgType.SharedObject_AMF0, RtmpMessage.eMsgType.Command_AMF0 }, Array.ConvertAll(cannot, e => e.Message.MsgType));
            Assert.Same(stream, cannot[0].Stream);
            Assert.Equal(new byte[] { 1, 2, 3 }, ((RtmpMessage_Raw)cannot[0].Message).Payload);
            // The trip also closes the connection.
            recorder.WaitForEvent(RtmpEventArgs.eHint.ConnectionClosed);
        }
    }
}
