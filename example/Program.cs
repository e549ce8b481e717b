/*
 * Reads the stream URL into an application name, a stream name and a tcUrl, then connects, plays
 * the stream and records it. A StatusChanged handler signals a reset event when the stream stops
 * or pauses or the connection closes. Meanwhile a pre-processing callback feeds each message to
 * the FLV stuffer and appends MP3 audio payloads to the capture file. The main thread waits on
 * that event for at most 60 s, closes the stream and connection, and releases the files in
 * finally; only then is the capture turned into an MP3.
 */
using System;
using System.IO;
using System.Threading;
using QuaneLix;
using QuaneLix.LowLevel;

// Plays one stream from an RTMP server, records it into OUT.flv through FlvStuffer, writes the MP3
// audio payloads to OUT.capture and rebuilds them into OUT.mp3.
//   mono QuaneLix.Example.exe rtmp://127.0.0.1:1935/vod/sample.flv OUT
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: QuaneLix.Example.exe rtmp://HOST:PORT/APP/NAME.flv OUT");
            return 2;
        }

        Uri url = new Uri(args[0]);
        string strApp = url.AbsolutePath.Trim('/').Split('/')[0];
        // The +2 skips the leading slash and the slash after the application: Substring(5) of
        // "/vod/sample.flv" gives "sample.flv".
        string strName = url.AbsolutePath.Substring(strApp.Length + 2);
        string strTcUrl = String.Format("rtmp://{0}:{1}/{2}", url.Host, url.Port, strApp);
        // Uri reports -1 as the port of an rtmp URL that names none, so the library default is
        // used then.
        uint uiPort = (url.Port > 0) ? (uint)url.Port : RtmpClient.DefaultRtmpPort;

        // Set from the connection's event thread and waited on by Main, so the main thread can
        // block until playback ends.
        ManualResetEvent stopped = new ManualResetEvent(false);
        RtmpClient client = new RtmpClient(null);
        client.StatusChanged += (sender, e) =>
        {
            Console.WriteLine("event: {0}{1}", e.Hint, e.ErrorText != null ? " " + e.ErrorText : "");
            // Hints can arrive OR-ed together, so a bitwise test is used rather than equality.
            if ((e.Hint & (RtmpEventArgs.eHint.StreamStopped | RtmpEventArgs.eHint.StreamPaused | RtmpEventArgs.eHint.ConnectionClosed)) != 0)
                stopped.Set();
        };

        FlvStuffer stuffer = new FlvStuffer(FlvFile.CreateFileW(args[1] + ".flv"));
        FileStream capture = new FileStream(args[1] + ".capture", FileMode.Create, FileAccess.Write);
        // Incremented inside the stream callback and read in finally for the summary line.
        int iAudio = 0, iVideo = 0;
        try
        {
            RtmpConnection conn = client.CreateConnection(url.Host, uiPort, RtmpConnection.eProtocol.RTMP,
                RtmpConnection.eBehaviourFlags.AutoPingPong | RtmpConnection.eBehaviourFlags.AutoRespondToSetPeerBW);
            conn.ConnectToApplication(strApp, RtmpClient.DummyFlashVersion, null, strTcUrl, false,
                RtmpConnection.eCaps.DefaultCaps, RtmpConnection.eAudioCodec.SUPPORT_SND_ALL,
                RtmpConnection.eVideoCodec.SUPPORT_VID_ALL, RtmpConnection.eVideoFunction.SUPPORT_VID_CLIENT_SEEK, null);

            RtmpStream stream = conn.CreateStream();
            stream.RegisterForPreProcessing((msg, tag) =>
            {
                stuffer.AddRtmpMessage(msg);
                if (msg.IsAudioData)
                {
                    iAudio++;
                    // Sound format 2 in the top nibble of the FLV audio header is MP3.
                    byte[] data = ((RtmpMessage_AudioData)msg).Data;
                    // The whole payload, FLV audio header byte included, goes to the capture; the
                    // MP3 rebuild skips that byte when it looks for frames.
                    if (data != null && (data[0] >> 4) == 2)
                        capture.Write(data, 0, data.Length);
                }
                else if (msg.IsVideoData)
                {
                    iVideo++;
                }
            }, null, RtmpStream.eCallbackFilterFlags.MetaData_AMF0 | RtmpStream.eCallbackFilterFlags.AudioData | RtmpStream.eCallbackFilterFlags.VideoData);

            stream.SetBufferSize(60000);
            stream.Play(RtmpStream.StreamNameFormatter(strName, RtmpStream.eFileType.FLV), 0, RtmpStream.SpecialDurationValue_PlayAll);
            // A timeout only prints a note; the stream and connection are closed either way.
            if (!stopped.WaitOne(60000))
                Console.WriteLine("stream did not stop within 60 s");
            stream.Close();
            conn.Close();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("error: " + ex.Message);
            // The finally block still runs before this return, but the MP3 rebuild below is
            // skipped.
            return 1;
        }
        finally
        {
            capture.Close();
            // Duration is read before Dispose so the summary line can still print it.
            uint uiDuration = stuffer.Duration;
            stuffer.Dispose();
            client.Dispose();
            Console.WriteLine("recorded {0} audio and {1} video messages into {2}.flv ({3} ms)", iAudio, iVideo, args[1], uiDuration);
        }

        // A null result means the rebuild succeeded; otherwise it holds the error text.
        string strError = RtmpClient.RebuildMP3File(args[1] + ".capture", args[1] + ".mp3");
        Console.WriteLine(strError == null ? "rebuilt " + args[1] + ".mp3" : "mp3: " + strError);
        // Returns 0 even when the MP3 rebuild reported an error.
        return 0;
    }
}
