/*
 * Collects per-name timings between paired Begin and End calls into shared entries and turns them
 * into readable lines. Begin and End compile away without TESTTOOLS, but Clear and Report stay, so
 * without the symbol Report gives only the span line. Clear empties the entries and restarts the
 * span that Report divides by.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Birdheim;

/// <summary>
///     Times parts of this mod by name and reports calls per second, mean, worst and total milliseconds, measured
///     with a <see cref="Stopwatch" />.
/// </summary>
internal static class Cost
{
    /// <summary>
    /// Holds the clock ticks at the last Clear. It stays zero until then, so the span starts with
    /// the stopwatch.
    /// </summary>
    private static long s_since;

    private static readonly Dictionary<string, Entry> s_entries = new();

    private static readonly Stopwatch s_clock = Stopwatch.StartNew();

    /// <remarks>
    ///     Calls are compiled in only with the <c>TESTTOOLS</c> symbol.
    /// </remarks>
    [Conditional("TESTTOOLS")]
    public static void Begin(string name)
    {
        if (!s_entries.TryGetValue(name, out var entry))
            s_entries[name] = entry = new Entry();
        // A second Begin before End overwrites the start, so only the latest Begin is timed.
        entry.Started = s_clock.ElapsedTicks;
    }

    [Conditional("TESTTOOLS")]
    public static void End(string name)
    {
        // A zero start means no Begin is open for this name, so a stray End records nothing.
        if (!s_entries.TryGetValue(name, out var entry) || entry.Started == 0)
            return;
        var spent = s_clock.ElapsedTicks - entry.Started;
        entry.Started = 0;
        entry.Ticks += spent;
        entry.Calls++;
        if (spent > entry.Max)
            entry.Max = spent;
    }

    public static void Clear()
    {
        s_entries.Clear();
        s_since = s_clock.ElapsedTicks;
    }

    public static IEnumerable<string> Report()
    {
        // For example, 120 calls in a 2 second span are reported as 60/s.
        var seconds = (double)(s_clock.ElapsedTicks - s_since) / Stopwatch.Frequency;
        var msPerTick = 1000.0 / Stopwatch.Frequency;
        foreach (var pair in s_entries)
        {
            var entry = pair.Value;
            if (entry.Calls == 0)
                continue;
            yield return
                $"{pair.Key}: {entry.Calls / seconds:F0}/s, mean {entry.Ticks * msPerTick / entry.Calls:F3} ms, worst {entry.Max * msPerTick:F2} ms, {entry.Ticks * msPerTick / seconds:F2} ms/s";
        }

        yield return $"over {seconds:F1} s";
    }

    private sealed class Entry
    {
        public long Ticks;
        public long Max;
        public long Started;
        public int Calls;
    }
}
