/*
 * Checks RTMP message encoding byte by byte, and the client's parser against it. ToBuffer's header
 * and chunk markers are compared with hand-counted bytes. A set of one message per type is sent
 * from a ScriptedPeer, received through pre-processing callbacks and re-encoded for comparison. A
 * hand-built byte stream covers chunk header formats 0, 2 and 3 with an extended timestamp and a
 * 2-byte chunk stream id. The last class checks how StreamNameFormatter turns file names into
 * stream names.
 */
using System;
using System.Linq;
using QuaneLix;
using Xunit;

// RTMP message encoding, and the parser reading back what the message classes write.
public class MessageTests
{
    [Fact]
    public void HeaderSizeAndChunkMarkersFollowTheComments()
    {
        RtmpMessage_CommandAmf0 msg = new RtmpMessage_CommandAmf0(3, 0, 0);
        // An AMF0 string is a marker byte and a 2-byte length before its text, so 290 characters
        // give a 293-byte payload, 0x000125.
        msg.Parameters.Add(new RtmpParameter_String(null, new string('x', 290)));

        // Target 0: 8-byte header, format 1 on chunk stream 3 (0x43), then time, size 293, type
        // 0x14. The payload goes out as 128 + 128 + 37 with a 0xC3 marker before each later chunk.
        byte[] at128 = msg.ToBuffer(128);
        Assert.Equal(new byte[] { 0x43, 0, 0, 0, 0, 1, 0x25, 0x14 }, at128.Take(8));
        // At 128 bytes per chunk, 293 bytes make three chunks, so two markers are added.
        Assert.Equal(8 + 293 + 2, at128.Length);
        // The second marker sits after two chunks plus the first marker.
        Assert.Equal(0xC3, at128[8 + 128]);
        Assert.Equal(0xC3, at128[8 + 128 + 1 + 128]);
        // At 64 bytes per chunk, 293 = 4 × 64 + 37 makes five chunks and four markers.
        Assert.Equal(8 + 293 + 4, msg.ToBuffer(64).Length);

        // A target other than 0 takes the 12-byte header, its last 4 bytes the target little-endian.
        RtmpMessage_CommandAmf0 play = new RtmpMessage_CommandAmf0(8, 0, 1);
        play.Parameters.Add(new RtmpParameter_String(null, "play"));
        // "play" encodes to 1 + 2 + 4 = 7 bytes, and 0x08 is format 0 on chunk stream 8.
        Assert.Equal(new byte[] { 0x08, 0, 0, 0, 0, 0, 7, 0x14, 1, 0, 0, 0 }, play.ToBuffer(128).Take(12));

        Assert.True(RtmpMessage.IsValidMsgType(RtmpMessage.eMsgType.Aggregate));
        // 0x0A is not an accepted type, and neither is None.
        Assert.False(RtmpMessage.IsValidMsgType((RtmpMessage.eMsgType)0x0A));
        Assert.False(RtmpMessage.IsValidMsgType(RtmpMessage.eMsgType.None));
    }

    /// <summary>
    /// Builds one message of each type the parser is checked on, in the order they are sent;
    /// SetChunkSize comes second so that the later messages go out at 4096.
    /// </summary>
    private static RtmpMessage[] _oneOfEach()
    {
        RtmpMessage_MetaDataAmf0 meta = new RtmpMessage_MetaDataAmf0(5, 0, 1);
        meta.Parameters.AddRange(TestMedia.MetaData(4));
        RtmpMessage_AudioData audio = new RtmpMessage_AudioData(4, 1000, 1);
        // The audio is the 0x2F header plus the 418-byte padded frame; VideoPayload(3) is 203
        // bytes.
        audio.SetData(TestMedia.AudioPayload(1), 0, 419);
        RtmpMessage_VideoData video = new RtmpMessage_VideoData(6, 1040, 1);
        video.SetData(TestMedia.VideoPayload(3), 0, 203);
        RtmpMessage_CommandAmf0 command = new RtmpMessage_CommandAmf0(3, 0, 0);
        RtmpParameter_Object info = new RtmpParameter_Object(null);
        info.Parameters.Add(new RtmpParameter_String("code", "NetConnection.Connect.Success"));
        command.Parameters.AddRange(new RtmpParameter[] { new RtmpParameter_String(null, "_result"), new RtmpParameter_Number(null, 1), new RtmpParameter_Null(null), info });

        return new RtmpMessage[]
        {
            // Longer than 128 bytes: read in 128-byte chunks, before the chunk size changes.
            meta,
            new RtmpMessage_SetChunkSize(2, 0, 0) { Value = 4096 },
            new RtmpMessage_DataAck(2, 0, 0) { Value = 123456 },
            new RtmpMessage_WindowAckSize(2, 0, 0) { Value = 2500000 },
            new RtmpMessage_SetPeerBW(2, 0, 0) { Value = 2500000, LimitType = RtmpMessage_SetPeerBW.eLimitType.DYNAMIC },
            new RtmpMessage_Control(2, 0, 0) { ControlCode = RtmpMessage_Control.eControlCode.STREAM_BEGIN, StreamId = 1 },
            new RtmpMessage_Control(2, 0, 0) { ControlCode = RtmpMessage_Control.eControlCode.SET_BUFFER_SIZE, StreamId = 1, SetBufferLength = 3000 },
            new RtmpMessage_Control(2, 0, 0) { ControlCode = RtmpMessage_Control.eControlCode.SWFV_RESPONSE, ResponseBuffer = Enumerable.Range(1, 42).Select(i => (byte)i).ToArray() },
            audio, video, command,
        };
    }

    [Fact]
    public void EachTypeIsReadBackAsWritten()
    {
        Recorder recorder = new Recorder();
        RtmpMessage[] sent = _oneOfEach();
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            // With default flags the client neither answers nor changes any message.
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.Default);
            // Messages for target 0 reach the stream mounted as 0; control messages go by their
            // own stream id.
            conn.MountStream(0).RegisterForPreProcessing(recorder.OnMessage, null, RtmpStream.eCallbackFilterFlags.All);
            conn.MountStream(1).RegisterForPreProcessing(recorder.OnMessage, null, RtmpStream.eCallbackFilterFlags.All);

            foreach (RtmpMessage msg in sent)
                peer.Send(msg);
            // The command is sent last, so its arrival means all the earlier messages have come.
            recorder.WaitForMessage(m => m.IsCommandAmf0);
            // The client now reads at the chunk size the peer set.
            Assert.Equal(4096u, conn.ChunkSize);
        }

        // Re-encoding both sides at one chunk size compares count, order and content.
        Assert.Equal(sent.Select(m => m.ToBuffer(4096)), recorder.Messages.Select(m => m.ToBuffer(4096)));
        // The first two come back as their own classes, not as raw messages.
        Assert.Equal(new[] { typeof(RtmpMessage_MetaDataAmf0), typeof(RtmpMessage_SetChunkSize) }, recorder.Messages.Take(2).Select(m => m.GetType()));
    }

    [Fact]
    public void ChunkHeadersOfEveryFormatAreRead()
    {
        Recorder recorder = new Recorder();
        using (ScriptedPeer peer = new ScriptedPeer())
        using (RtmpClient client = new RtmpClient(null))
        {
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.Default);
            // Only audio messages are passed to the recorder.
            conn.MountStream(1).RegisterForPreProcessing(recorder.OnMessage, null, RtmpStream.eCallbackFilterFlags.AudioData);

            // Chunk stream 70 in the 2-byte form: format 0 with the extended timestamp 0x01000000
            // (3 bytes of audio on stream 1), format 2 with a delta of 40, then format 3, which
            // starts a message of its own and repeats the delta.
            peer.Send(new byte[]
            {
                0x00, 6, 0xFF, 0xFF, 0xFF, 0, 0, 3, 8, 1, 0, 0, 0, 1, 0, 0, 0, 0xAA, 0xBB, 0xCC,
                0x80, 6, 0, 0, 40, 0xDD, 0xEE, 0xFF,
                0xC0, 6, 0x11, 0x22, 0x33,
            });
            // The third message starts with 0x11, so this waits for all three.
            recorder.WaitForMessage(m => ((RtmpMessage_AudioData)m).Data[0] == 0x11);
        }

        RtmpMessage_AudioData[] audio = recorder.Messages.Cast<RtmpMessage_AudioData>().ToArray();
        // The extended value 0x01000000 is the first timestamp, and each later one adds the delta
        // 40 (0x28).
        Assert.Equal(new uint[] { 0x01000000, 0x01000028, 0x01000050 }, audio.Select(m => m.Timestamp));
        // AmfStreamId holds the chunk stream id: a first-byte id of 0 means 64 plus the next byte,
        // 6, which gives 70.
        Assert.All(audio, m => Assert.Equal(70u, m.AmfStreamId));
        // The format 2 message reuses the size, type and stream of the first and carries its own
        // three bytes.
        Assert.Equal(new byte[] { 0xDD, 0xEE, 0xFF }, audio[1].Data);
    }
}

// Stream names.
public class StreamNameTests
{
    [Fact]
    public void NamesFollowTheFileType()
    {
        // The extension is dropped and, for MP4, replaced by an "mp4::" prefix.
        Assert.Equal("mp4::clip", RtmpStream.StreamNameFormatter("clip.mp4", RtmpStream.eFileType.MP4));
        // The extension is matched without regard to case, while the prefix stays lowercase.
        Assert.Equal("mp3::song", RtmpStream.StreamNameFormatter("song.MP3", RtmpStream.eFileType.MP3));
        // FLV names lose their extension and get no prefix.
        Assert.Equal("clip", RtmpStream.StreamNameFormatter("clip.flv", RtmpStream.eFileType.FLV));

        // A name whose extension does not fit the type throws, and the message names the expected
        // extension.
        Assert.Contains("\".flv\"", Assert.Throws<ApplicationException>(() => RtmpStream.StreamNameFormatter("clip.mp4", RtmpStream.eFileType.FLV)).Message);
        // An empty name throws.
        Assert.Equal("Provide a valid filename.", Assert.Throws<ApplicationException>(() => RtmpStream.StreamNameFormatter("", RtmpStream.eFileType.MP4)).Message);
    }
}
