/*
 * Runs a Form with its own message loop on an STA thread and passes it to RtmpClient as the owner.
 * The test checks that StatusChanged handlers run on that form's thread, and that no event is
 * raised once EventsEnabled is false.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using QuaneLix;
using Xunit;

// Events for a WinForms owner.
public class WinFormsTests
{
    [Fact]
    public void HandlersRunOnTheOwnersThreadAndNotWhenDisabled()
    {
        Form form = null;
        int iUiThread = 0;
        ManualResetEvent shown = new ManualResetEvent(false);
        Thread ui = new Thread(() =>
        {
            iUiThread = Thread.CurrentThread.ManagedThreadId;
            form = new Form();
            form.Shown += (s, e) => shown.Set();
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Waiting for Shown means Application.Run is already pumping messages before the client is
        // handed the form.
        Assert.True(shown.WaitOne(10000));

        Recorder recorder = new Recorder();
        List<int> threads = new List<int>();
        using (ScriptedPeer peer = new ScriptedPeer())
        {
            RtmpClient client = new RtmpClient(form);
            client.StatusChanged += (s, e) =>
            {
                lock (threads)
                    threads.Add(Thread.CurrentThread.ManagedThreadId);
                recorder.OnEvent(s, e);
            };
            RtmpConnection conn = peer.Connect(client, RtmpConnection.eBehaviourFlags.Default);
            recorder.WaitForEvent(RtmpEventArgs.eHint.ConnectionOpened);

            // Disabled, closing raises nothing.
            client.EventsEnabled = false;
            client.Dispose();
            Thread.Sleep(300);
        }

        // Close has to run on the form's thread, so it goes through Invoke; this ends
        // Application.Run and lets Join return.
        form.Invoke(new Action(form.Close));
        ui.Join();
        // Only ConnectionOpened is recorded, because the ConnectionClosed from Dispose was
        // suppressed.
        Assert.Single(recorder.Events);
        Assert.Equal(new[] { iUiThread }, threads);
    }
}
