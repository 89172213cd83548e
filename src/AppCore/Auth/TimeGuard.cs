/*
 * Keeps a DPAPI-protected record of the last server time seen, together with the local clock and a
 * Stopwatch timestamp taken at that moment. RecordServerTime writes the record,
 * TryGetLastVerifiedUtc reads back the server time, IsLocalClockPlausible compares the record with
 * current readings to catch a clock set backwards, and Reset deletes it.
 */
using System;
using JalroRex.AppCore.Storage;
using System.Diagnostics;
using System.Text.Json;

namespace JalroRex.AppCore.Auth;

public sealed class TimeGuard
{
    private readonly DpapiStore _store = new DpapiStore("JalroRex", "time_state.dat");

    private sealed class TimeState
    {
        public long LastSeenServerUtcTicks { get; set; }
        public long LastSeenLocalUtcTicks { get; set; }
        public long LastMonotonicTicks { get; set; }
    }

    public void Reset()
    {
        _store.Delete();
    }

    public DateTimeOffset? TryGetLastVerifiedUtc()
    {
        var raw = _store.LoadString();
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            var st = JsonSerializer.Deserialize<TimeState>(raw);
            if (st == null) return null;
            // Stored ticks are UTC, so the value is rebuilt with a zero offset.
            return new DateTimeOffset(st.LastSeenServerUtcTicks, TimeSpan.Zero);
        }
        catch
        {
            return null;
        }
    }

    public void RecordServerTime(DateTimeOffset serverUtcNow)
    {
        var st = new TimeState
        {
            LastSeenServerUtcTicks = serverUtcNow.UtcTicks,
            LastSeenLocalUtcTicks = DateTimeOffset.UtcNow.UtcTicks,
            LastMonotonicTicks = Stopwatch.GetTimestamp()
        };

        _store.SaveString(JsonSerializer.Serialize(st));
    }

    public bool IsLocalClockPlausible()
    {
        var raw = _store.LoadString();
        // With no record yet, as on first run, any clock is accepted.
        if (string.IsNullOrWhiteSpace(raw)) return true;

        TimeState? st;
        try
        {
            st = JsonSerializer.Deserialize<TimeState>(raw);
        }
        catch
        {
            // An unreadable record rejects the clock rather than accepting it.
            return false;
        }

        if (st == null) return false;

        var nowLocal = DateTimeOffset.UtcNow.UtcTicks;
        var nowMono = Stopwatch.GetTimestamp();

        const long maxClockRollbackTicks = TimeSpan.TicksPerMinute * 5;

        // Rejects a local clock more than five minutes behind the last recorded reading; recorded
        // 10:00 and now 9:54 fails, while 9:56 passes.
        if (nowLocal + maxClockRollbackTicks < st.LastSeenLocalUtcTicks)
            return false;

        // Compares monotonic elapsed time with local clock movement; 3600 s elapsed with the clock
        // only 3000 s past the recorded reading gives a skew of -600 and fails.
        var elapsedSeconds = (double)(nowMono - st.LastMonotonicTicks) / Stopwatch.Frequency;
        // Gaps of 10 seconds or less, or a negative gap, skip the skew check.
        if (elapsedSeconds > 10)
        {
            var expectedLocalTicks = st.LastSeenLocalUtcTicks + (long)(elapsedSeconds * TimeSpan.TicksPerSecond);
            var skewSeconds = (nowLocal - expectedLocalTicks) / (double)TimeSpan.TicksPerSecond;
            if (skewSeconds < -300)
                return false;
        }

        return true;
    }
}
