/*
 * Every list is guarded by the lock on m_events, and every add pulses it. This lets _waitUntil
 * test its condition under the lock and sleep in Monitor.Wait between arrivals. Waits search
 * everything recorded since construction or the last Clear, so an event that arrived before the
 * wait began still counts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using QuaneLix;
using Xunit;

/// <summary>
/// Collects what a client's StatusChanged events and a stream's callback hand over, from any
/// thread, for a test to wait on.
/// </summary>
sealed class Recorder
{
    private readonly List<RtmpEventArgs> m_events = new List<RtmpEventArgs>();
    private readonly List<RtmpMessage> m_messages = new List<RtmpMessage>();
    private readonly List<object> m_tags = new List<object>();

    public void OnEvent(object sender, RtmpEventArgs e)
    {
        lock (m_events)
        {
            m_events.Add(e);
            Monitor.PulseAll(m_events);
        }
    }

    /// <summary>
    /// m_messages and m_tags grow together, so an index into one matches the other.
    /// </summary>
    public void OnMessage(RtmpMessage msg, object oTag)
    {
        lock (m_events)
        {
            m_messages.Add(msg);
            m_tags.Add(oTag);
            Monitor.PulseAll(m_events);
        }
    }

    /// <summary>
    /// Each property returns a copy taken under the lock.
    /// </summary>
    public RtmpEventArgs[] Events { get { lock (m_events) return m_events.ToArray(); } }
    public RtmpMessage[] Messages { get { lock (m_events) return m_messages.ToArray(); } }
    public object[] Tags { get { lock (m_events) return m_tags.ToArray(); } }

    /// <summary>
    /// Forgets what came so far, so that the next wait sees only what follows.
    /// </summary>
    public void Clear()
    {
        lock (m_events)
        {
            m_events.Clear();
            m_messages.Clear();
            m_tags.Clear();
        }
    }

    /// <summary>
    /// Hints are matched on shared bits, and the first such event is returned; on timeout the
    /// assertion fails with the hint's name.
    /// </summary>
    public RtmpEventArgs WaitForEvent(RtmpEventArgs.eHint hint, int iTimeoutMs = 10000)
    {
        RtmpEventArgs found = null;
        Assert.True(_waitUntil(() => (found = m_events.Find(e => (e.Hint & hint) != 0)) != null, iTimeoutMs), "No " + hint + " event came.");
        return found;
    }

    public RtmpMessage WaitForMessage(Predicate<RtmpMessage> match, int iTimeoutMs = 10000)
    {
        RtmpMessage found = null;
        Assert.True(_waitUntil(() => (found = m_messages.Find(match)) != null, iTimeoutMs), "The message did not come.");
        return found;
    }

    private bool _waitUntil(Func<bool> condition, int iTimeoutMs)
    {
        // The deadline is fixed once, so each wake-up waits only for the time left: with 10000 ms
        // and a wake after 4000, the next wait is 6000.
        int iDeadline = Environment.TickCount + iTimeoutMs;
        lock (m_events)
        {
            while (!condition())
            {
                int iLeft = iDeadline - Environment.TickCount;
                if (iLeft <= 0)
                    return false;
                // Wait gives up the lock until a pulse or until the time left runs out, and then
                // the loop checks again.
                Monitor.Wait(m_events, iLeft);
            }
            return true;
        }
    }
}
