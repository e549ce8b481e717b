/*
 * Gives the nginx collection a live RTMP server. It writes the clip into a fresh folder and takes
 * a free loopback port. It then copies rtmp.conf with its address rewritten to that port, starts
 * nginx with the folder as prefix and working directory, and polls until the port accepts
 * connections. Tests connect through Connect to the "vod" application, and Dispose kills nginx and
 * removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QuaneLix;
using Xunit;

/// <summary>
/// Starts the repo's nginx-rtmp config on a loopback port of its own, serving vod/clip.flv (4 s,
/// written with FlvFile), and stops it after the tests of the "nginx" collection.
/// </summary>
public sealed class NginxFixture : IDisposable
{
    public readonly uint Port;
    public readonly string ClipPath;
    private readonly string m_strPrefix;
    private readonly Process m_nginx;

    public NginxFixture()
    {
        // A new GUID per fixture keeps the folders of separate runs apart.
        m_strPrefix = Path.Combine(Path.GetTempPath(), "quanelix-nginx-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(m_strPrefix, "vod"));
        ClipPath = Path.Combine(m_strPrefix, "vod", "clip.flv");
        // 100 steps of 40 ms give the 4 s clip.
        TestMedia.WriteClip(ClipPath, 100);

        // Port 0 lets the OS pick a free port; the listener is stopped at once so that nginx can
        // bind it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = (uint)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        string strConf = Path.Combine(m_strPrefix, "rtmp.conf");
        File.WriteAllText(strConf, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rtmp.conf"))
            .Replace("127.0.0.1:1935", "127.0.0.1:" + Port));

        // "play vod" is found from the working folder.
        ProcessStartInfo start = new ProcessStartInfo("nginx", String.Format("-p {0}/ -c {1}", m_strPrefix, strConf));
        start.UseShellExecute = false;
        start.WorkingDirectory = m_strPrefix;
        m_nginx = Process.Start(start);

        // Retries every 100 ms until a TCP connect succeeds; the 101st failure rethrows the
        // SocketException, after about 10 seconds.
        for (int i = 0; ; i++)
        {
            try
            {
                new TcpClient("127.0.0.1", (int)Port).Close();
                break;
            }
            catch (SocketException)
            {
                if (i == 100)
                    throw;
                Thread.Sleep(100);
            }
        }
    }

    public string TcUrl { get { return "rtmp://127.0.0.1:" + Port + "/vod"; } }

    /// <summary>
    /// Returns the connection after asking for the "vod" application with the fixture's tcUrl, all
    /// audio and video codecs and client seek.
    /// </summary>
    public RtmpConnection Connect(RtmpClient client, RtmpConnection.eBehaviourFlags flags)
    {
        RtmpConnection conn = client.CreateConnection("127.0.0.1", Port, RtmpConnection.eProtocol.RTMP, flags);
        conn.ConnectToApplication("vod", RtmpClient.DummyFlashVersion, null, TcUrl, false,
            RtmpConnection.eCaps.DefaultCaps, RtmpConnection.eAudioCodec.SUPPORT_SND_ALL,
            RtmpConnection.eVideoCodec.SUPPORT_VID_ALL, RtmpConnection.eVideoFunction.SUPPORT_VID_CLIENT_SEEK, null);
        return conn;
    }

    public void Dispose()
    {
        // Waits for nginx to exit before deleting the folder it runs in.
        m_nginx.Kill();
        m_nginx.WaitForExit();
        Directory.Delete(m_strPrefix, true);
    }
}

/// <summary>
/// xUnit builds one NginxFixture for all classes marked [Collection("nginx")] and runs those
/// classes one after another.
/// </summary>
[CollectionDefinition("nginx")]
public class NginxCollection : ICollectionFixture<NginxFixture>
{
}
