/*
 * Times named pieces of the mod's work with Stopwatch timestamps and keeps a per-frame tally of
 * them. Measure returns a Scope whose Dispose adds the elapsed time to the current frame's total
 * and per-name parts, and reports the step itself when it exceeds StepMs. FrameStart must be
 * called once per frame; it reports the previous frame when that frame was long, then clears the
 * tally. Slow-step and long-frame reports share one session counter, so together they stop at
 * MaxReports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace Minimap
{
    // Clocks the mod's own work, so a hitch report can be judged instead of guessed
    // at - which part of the work cost what, against how slow the frame as a whole
    // was. On a frame over 50 ms it reports how much of the frame the mod's own work
    // was, and the parts that cost something. This reads only the clock, so it is
    // cheap enough to leave in.
    internal static class Hitches
    {
        // What counts as slow: a step past 8 ms, a frame past 50 ms. Reports are
        // capped per session so the timing can't fill the log.
        internal const float StepMs = 8f;
        internal const float LongFrameMs = 50f;
        internal const int MaxReports = 60;
        /// <summary>
        /// Gates only the reports and Log; timing and tallying run whether it is on or off.
        /// </summary>
        internal static bool Enabled;
        /// <summary>
        /// Counts every report of either kind; it is incremented only in Report and is never reset.
        /// </summary>
        private static int _reports;

        // True when 'ms' is worth reporting and the session's cap isn't reached.
        internal static bool ShouldReport(float ms, int reportsSoFar)
            => ms > StepMs && reportsSoFar < MaxReports;

        // The long-frame line: the frame's length, the mod's share, and - when that share
        // was itself over a step's worth - the parts that cost over a millisecond, most
        // expensive first.
        internal static string LongFrameLine(float frameMs, double modMs,
            IReadOnlyList<(string name, double ms)> parts)
        {
            var line = $"Long frame: {frameMs:0} ms, of which the minimap used {modMs:0.0} ms";
            // Worked case: frame 70 ms, mod 12 ms, parts draw 9.5, scan 0.4, rim 2.1 gives
            // "...used 12.0 ms: draw 9.5, rim 2.1." and scan is dropped for being under 1 ms; with
            // mod at 8 ms or less, only the headline is printed.
            if (modMs <= StepMs || parts == null) return line + ".";
            var top = parts.Where(p => p.ms > 1.0)
                .OrderByDescending(p => p.ms).Select(p => $"{p.name} {p.ms:0.0}").ToList();
            return top.Count > 0 ? line + ": " + string.Join(", ", top) + "." : line + ".";
        }

        // What a slow step is reported as, named by the step's own name.
        internal static string SlowStepLine(string what, double ms, bool collected)
            => $"Slow step: {what} took {ms:0.0} ms{(collected ? " (a garbage collection ran during it)" : "")}.";

        // Where this frame's time went, for the breakdown behind a long-frame report.
        private static int _frame = -1;
        private static double _modMsThisFrame;
        private static readonly List<(string name, double ms)> _parts = new List<(string, double)>();

        // Times its own scope, adds it to the frame's parts and files a report when it ran
        // slow: the step name, the number, and whether a garbage collection ran inside it.
        internal readonly struct Scope : IDisposable
        {
            private readonly string _what;
            private readonly long _start;
            private readonly int _collections;
            internal Scope(string what, long start)
            { _what = what; _start = start; _collections = GC.CollectionCount(0); }

            public void Dispose()
            {
                // Timestamp ticks converted to milliseconds through the Stopwatch frequency.
                double ms = (Stopwatch.GetTimestamp() - _start) * 1000d / Stopwatch.Frequency;
                _modMsThisFrame += ms; AddPart(_what, ms);
                if (Enabled && ShouldReport((float)ms, _reports))
                    Report(SlowStepLine(_what, ms, GC.CollectionCount(0) != _collections));
            }
        }

        /// <summary>
        /// Meant for a using block; the clock starts when the scope is created and stops when it is
        /// disposed.
        /// </summary>
        internal static Scope Measure(string what) => new Scope(what, Stopwatch.GetTimestamp());

        private static void AddPart(string what, double ms)
        {
            // Linear search by name, so a step that runs several times in one frame appears as a
            // single part holding the summed time.
            for (int i = 0; i < _parts.Count; i++) if (_parts[i].name == what)
                { _parts[i] = (what, _parts[i].ms + ms); return; }
            _parts.Add((what, ms));
        }

        // Called with the current frame and the previous frame's length; once per new
        // frame it reports the previous one when it was long, then starts a fresh tally.
        internal static void FrameStart(int frame, float lastFrameMs)
        {
            // The first call only adopts the frame number, and any time tallied before it is
            // discarded. A repeated call within the same frame does nothing, so only a new frame
            // number triggers a report.
            if (frame == _frame || _frame < 0) { if (frame != _frame) { _frame = frame; _modMsThisFrame = 0; _parts.Clear(); } return; }
            // Reports the tally of the frame that just ended, judged by the length the caller
            // passes in, and only while the session cap hasn't been reached.
            if (Enabled && lastFrameMs > LongFrameMs && _reports < MaxReports)
                Report(LongFrameLine(lastFrameMs, _modMsThisFrame, _parts));
            _frame = frame; _modMsThisFrame = 0; _parts.Clear();
        }

        // True when a frame of 'ms' counts as long.
        internal static bool IsLongFrame(float ms) => ms > LongFrameMs;

        // True when the switch is on and the session's cap isn't reached.
        internal static bool ShouldLog(bool enabled, int reportsSoFar)
            => enabled && reportsSoFar < MaxReports;

        // Logs an informational line when timing is switched on.
        internal static void Log(string line)
        {
            // Not counted against MaxReports.
            if (Enabled && line != null) Plugin.Log.LogInfo(line);
        }

        private static void Report(string line)
        {
            _reports++;
            // The 60th report carries the closing note; after it, both report paths are stopped by
            // their cap checks.
            Plugin.Log.LogInfo(_reports == MaxReports ? line + " (no more timing reports this session)" : line);
        }
    }
}
