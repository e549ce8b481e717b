/*
 * Checks FlvFile both ways. A file written tag by tag is walked byte by byte and then read back
 * through FlvFile's enumeration. Files that are not whole FLV must throw when opened. A clip
 * played from the nginx fixture is recorded through FlvStuffer and compared tag for tag with the
 * source file, which needs the "nginx" collection's shared fixture.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using QuaneLix;
using QuaneLix.LowLevel;
using Xunit;

// Read an FLV, write one by hand.
public class FlvFileTests
{
    [Fact]
    public void HandWrittenTagsReadBackInOrderWithTheirSizes()
    {
        string strPath = TestMedia.TempPath(".flv");
        byte[] mp3 = TestMedia.AudioPayload(0);
        // 0xAF is AAC at 44 kHz, 16 bit, stereo, and 0x01 marks a raw AAC packet, which leaves
        // three payload bytes, as the expected ToString at the end shows.
        byte[] aac = { 0xAF, 0x01, 9, 8, 7 };
        // 0x17 is an AVC key frame, 0x01 a NALU, and the next three bytes a composition time of
        // 40, which leaves two payload bytes.
        byte[] avc = { 0x17, 0x01, 0, 0, 40, 5, 6 };
        byte[] sorenson = TestMedia.VideoPayload(3);

        FlvFile flv = FlvFile.CreateFileW(strPath);
        // Adding audio before any script tag throws ApplicationException; the same call succeeds
        // once the script tag is in.
        Assert.Throws<ApplicationException>(() => flv.AddAudioTag(0, 0, mp3, mp3.Length, false));
        flv.AddScriptTag(0, 0, TestMedia.MetaData(0.12));
        flv.AddAudioTag(0, 0, mp3, mp3.Length, false);
        flv.AddVideoTag(40, 0, avc, avc.Length, false);
        flv.AddAudioTag(80, 0, aac, aac.Length, false);
        flv.AddVideoTag(120, 0, sorenson, sorenson.Length, false);
        flv.Dispose();

        // Header with audio (4) and video (1) present, then each tag followed by its size.
        byte[] bytes = File.ReadAllBytes(strPath);
        // The 9 is the header length, and the four zeros after it are the size field that precedes
        // the first tag, so the first tag starts at byte 13.
        Assert.Equal(new byte[] { (byte)'F', (byte)'L', (byte)'V', 1, 5, 0, 0, 0, 9, 0, 0, 0, 0 }, bytes.Take(13));
        int iPos = 13;
        while (iPos < bytes.Length)
        {
            // Bytes 1 to 3 of a tag hold its data size big-endian, after an 11-byte tag header;
            // the AVC tag with 7 data bytes is 18 bytes long.
            int iTagSize = 11 + ((bytes[iPos + 1] << 16) | (bytes[iPos + 2] << 8) | bytes[iPos + 3]);
            // Only the low two bytes of the 4-byte size field that follows are compared, which is
            // enough for tags this small: the MP3 tag is 11 + 418 = 429 bytes.
            Assert.Equal(iTagSize, (bytes[iPos + iTagSize + 2] << 8) | bytes[iPos + iTagSize + 3]);
            iPos += iTagSize + 4;
        }
        // Landing exactly on the file's end means no bytes trail the last size field.
        Assert.Equal(bytes.Length, iPos);

        using (FlvFile read = new FlvFile(strPath))
        {
            // Duration is the last tag's timestamp, 120 ms.
            Assert.Equal(120u, read.Duration);
            FlvTagBase[] tags = read.Cast<FlvTagBase>().ToArray();
            Assert.Equal(new uint[] { 0, 0, 40, 80, 120 }, tags.Select(t => t.Timestamp).ToArray());
            // The script data is compared as encoded bytes.
            Assert.Equal(TestMedia.MetaData(0.12).ToBuffer(), ((FlvScriptTag)tags[0]).GetParameters().ToBuffer());
            Assert.Equal(mp3, ((FlvAudioTag)tags[1]).GetRawAudioBlock());
            Assert.Equal(avc, ((FlvVideoTag)tags[2]).GetRawVideoBlock());
            Assert.Equal(aac, ((FlvAudioTag)tags[3]).GetRawAudioBlock());
            Assert.Equal(sorenson, ((FlvVideoTag)tags[4]).GetRawVideoBlock());
            // Payload counts only the bytes after the 5-byte AVC header.
            Assert.Equal("Video Tag StreamId=0 Timestamp=40 FrameType=KeyFrame Codec=AVC AVCType=NALU CompTime=40 Payload=2", tags[2].ToString());
            Assert.Equal("Audio Tag StreamId=0 Timestamp=80 Format=AAC Rate=_44kH Size=_16bit Type=Stereo AACPacket=Raw Payload=3", tags[3].ToString());
        }
    }

    [Fact]
    public void FilesThatAreNotWholeFlvThrow()
    {
        string strText = TestMedia.TempPath(".flv");
        File.WriteAllBytes(strText, Encoding.ASCII.GetBytes("This is no FLV file."));
        // Text fails the header check with a plain Exception, not ApplicationException.
        Assert.Equal("Invalid FLV file header.  Not recognized as an FLV file.", Assert.Throws<Exception>(() => new FlvFile(strText)).Message);

        string strCut = TestMedia.TempPath(".flv");
        TestMedia.WriteClip(strCut, 3);
        byte[] bytes = File.ReadAllBytes(strCut);
        // Dropping the last 10 bytes removes the final tag's 4-byte size field and 6 bytes of its
        // audio, so that tag can no longer be read whole.
        File.WriteAllBytes(strCut, bytes.Take(bytes.Length - 10).ToArray());
        Assert.Equal("Invalid FLV file content.  Unreadable tag data.", Assert.Throws<Exception>(() => new FlvFile(strCut)).Message);
    }
}

// Record a stream to FLV.
[Collection("nginx")]
public class FlvRecordingTests
{
    private readonly NginxFixture m_nginx;

    public FlvRecordingTests(NginxFixture nginx)
    {
        m_nginx = nginx;
    }

    [Fact]
    public void RecordsThePlayedClip()
    {
        string strPath = TestMedia.TempPath(".flv");
        // The stuffer is given the newly created file and is disposed only after the client has
        // been closed.
        FlvStuffer stuffer = new FlvStuffer(FlvFile.CreateFileW(strPath));
        Recorder recorder = new Recorder();
        using (RtmpClient client = new RtmpClient(null))
        {
            client.StatusChanged += recorder.OnEvent;
            RtmpStream stream = m_nginx.Connect(client, RtmpConnection.eBehaviourFlags.AutoPingPong).CreateStream();
            // Every message the stream sees before processing is handed to the stuffer; the tag
            // argument is not used.
            stream.RegisterForPreProcessing((msg, oTag) => stuffer.AddRtmpMessage(msg), null, RtmpStream.eCallbackFilterFlags.All);
            stream.SetBufferSize(60000);
            stream.Play("clip", 0, RtmpStream.SpecialDurationValue_PlayAll);
            // Playback ends with the StreamStopped event, after which the client is disposed
            // before the stuffer.
            recorder.WaitForEvent(RtmpEventArgs.eHint.StreamStopped);
        }
        stuffer.Dispose();

        // Byte 4 is the header's flags: 5 means both audio and video were recorded.
        Assert.Equal(5, File.ReadAllBytes(strPath)[4]);
        using (FlvFile source = new FlvFile(m_nginx.ClipPath))
        using (FlvFile recorded = new FlvFile(strPath))
        {
            FlvTagBase[] sourceTags = source.Cast<FlvTagBase>().ToArray();
            FlvTagBase[] recordedTags = recorded.Cast<FlvTagBase>().ToArray();
            Assert.Equal(sourceTags.Select(t => t.GetType()).ToArray(), recordedTags.Select(t => t.GetType()).ToArray());
            Assert.Equal(sourceTags.Select(t => t.Timestamp).ToArray(), recordedTags.Select(t => t.Timestamp).ToArray());
            // The first tag, onMetaData, is left out of the payload comparison because its
            // duration changes.
            Assert.Equal(sourceTags.Skip(1).Select(t => t.Payload), recordedTags.Skip(1).Select(t => t.Payload));

            // onMetaData keeps its values, but duration is now the last timestamp in seconds.
            Assert.Equal(3960u, recorded.Duration);
            // The source clip has 100 steps of 40 ms, so its last tags sit at 99 × 40 = 3960 ms
            // and the duration becomes 3.96 s in place of 4.
            RtmpParameterList expected = TestMedia.MetaData(3.96);
            Assert.Equal(expected.ToString(RtmpParameter.eToStringFormat.MulitLine),
                ((FlvScriptTag)recordedTags[0]).GetParameters().ToString(RtmpParameter.eToStringFormat.MulitLine));
        }
    }
}
