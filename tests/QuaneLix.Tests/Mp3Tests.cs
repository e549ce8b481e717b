using System.IO;
using System.Linq;
using QuaneLix;
using Xunit;

// Rebuild an MP3.
public class Mp3Tests
{
    private static string _rebuild(byte[] capture, out byte[] result)
    {
        string strCapture = TestMedia.TempPath(".capture");
        string strMp3 = TestMedia.TempPath(".mp3");
        File.WriteAllBytes(strCapture, capture);
        string strError = RtmpClient.RebuildMP3File(strCapture, strMp3);
        result = File.ReadAllBytes(strMp3);
        return strError;
    }

    [Fact]
    public void RebuildsEveryFrameOfACapture()
    {
        // Each payload is the FLV audio header 0x2F and one frame; the frames differ in size,
        // padding, MPEG version and layer.
        byte[][] frames = { TestMedia.Frame128, TestMedia.Frame128Padded, TestMedia.Frame64, TestMedia.FrameMpeg2, TestMedia.FrameLayer1 };
        byte[] capture = TestMedia.Concat(frames.Select(f => TestMedia.Concat(new byte[] { 0x2F }, f)).ToArray());

        byte[] mp3;
        Assert.Null(_rebuild(capture, out mp3));
        Assert.Equal(TestMedia.Concat(new byte[] { (byte)'I', (byte)'D', (byte)'3', 3, 0, 0, 0, 0, 0, 0 }, TestMedia.Concat(frames)), mp3);
    }

    [Fact]
    public void CapturesWithoutUsableFramesSayWhy()
    {
        byte[] mp3;
        Assert.Equal("Cannot find the first frame of MP3 audio data.", _rebuild(new byte[3000], out mp3));

        byte[] payload = TestMedia.Concat(new byte[] { 0x2F }, TestMedia.Frame128);
        Assert.Equal("Space between frames is suspiciously large.  Is this MP3 data?", _rebuild(TestMedia.Concat(payload, new byte[5000], payload), out mp3));

        // A target that cannot be created is an error text too.
        string strCapture = TestMedia.TempPath(".capture");
        File.WriteAllBytes(strCapture, payload);
        Assert.NotNull(RtmpClient.RebuildMP3File(strCapture, Path.Combine(TestMedia.TempPath(""), "x.mp3")));
    }
}
