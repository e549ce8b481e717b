using System;
using System.IO;
using QuaneLix.LowLevel;

/// <summary>
/// Media the tests build themselves: MPEG audio frames and an FLV clip written with FlvFile.
/// </summary>
static class TestMedia
{
    /// <summary>
    /// A frame of the given length: its 4-byte header, then zeros.
    /// </summary>
    public static byte[] Mp3Frame(byte b1, byte b2, int iLength)
    {
        byte[] frame = new byte[iLength];
        frame[0] = 0xFF;
        frame[1] = b1;
        frame[2] = b2;
        frame[3] = 0x64;
        return frame;
    }

    // MPEG 1 layer III at 44.1 kHz: 128 kbit/s is 417 bytes, 418 padded; 64 kbit/s is 208.
    public static readonly byte[] Frame128 = Mp3Frame(0xFB, 0x90, 417);
    public static readonly byte[] Frame128Padded = Mp3Frame(0xFB, 0x92, 418);
    public static readonly byte[] Frame64 = Mp3Frame(0xFB, 0x50, 208);
    // MPEG 2 layer III, 64 kbit/s at 22.05 kHz: 72 * 64000 / 22050 = 208.
    public static readonly byte[] FrameMpeg2 = Mp3Frame(0xF3, 0x80, 208);
    // MPEG 1 layer I, 256 kbit/s at 44.1 kHz: (12 * 256000 / 44100) * 4 = 276.
    public static readonly byte[] FrameLayer1 = Mp3Frame(0xFF, 0x80, 276);

    public static byte[] Concat(params byte[][] parts)
    {
        MemoryStream ms = new MemoryStream();
        foreach (byte[] part in parts)
            ms.Write(part, 0, part.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// The FLV audio header 0x2F (MP3, 44 kHz, 16 bit, stereo), then the frame.
    /// </summary>
    public static byte[] AudioPayload(int i)
    {
        return Concat(new byte[] { 0x2F }, (i % 2 == 0) ? Frame128 : Frame128Padded);
    }

    /// <summary>
    /// Sorenson video (codec 2), a key frame every tenth, with bytes that differ per frame.
    /// </summary>
    public static byte[] VideoPayload(int i)
    {
        byte[] video = new byte[200 + i];
        for (int j = 1; j < video.Length; j++)
            video[j] = (byte)(i + j);
        video[0] = (byte)((i % 10 == 0) ? 0x12 : 0x22);
        return video;
    }

    public static RtmpParameterList MetaData(double dblDuration)
    {
        RtmpParameter_EcmaArray values = new RtmpParameter_EcmaArray(null);
        values.Parameters.Add(new RtmpParameter_Number("duration", dblDuration));
        values.Parameters.Add(new RtmpParameter_Number("width", 320));
        values.Parameters.Add(new RtmpParameter_Number("height", 240));
        values.Parameters.Add(new RtmpParameter_Number("videocodecid", 2));
        values.Parameters.Add(new RtmpParameter_Number("audiocodecid", 2));
        values.Parameters.Add(new RtmpParameter_String("encoder", "QuaneLix.Tests"));
        return new RtmpParameterList { new RtmpParameter_String(null, "onMetaData"), values };
    }

    /// <summary>
    /// A clip of iSteps steps 40 ms apart, each a video tag and then an MP3 audio tag.
    /// </summary>
    public static void WriteClip(string strPath, int iSteps)
    {
        FlvFile flv = FlvFile.CreateFileW(strPath);
        flv.AddScriptTag(0, 0, MetaData(iSteps * 0.04));
        for (int i = 0; i < iSteps; i++)
        {
            byte[] video = VideoPayload(i);
            byte[] audio = AudioPayload(i);
            flv.AddVideoTag((uint)(i * 40), 0, video, video.Length, false);
            flv.AddAudioTag((uint)(i * 40), 0, audio, audio.Length, false);
        }
        flv.Dispose();
    }

    public static string TempPath(string strExtension)
    {
        return Path.Combine(Path.GetTempPath(), "quanelix-" + Guid.NewGuid().ToString("N") + strExtension);
    }
}
