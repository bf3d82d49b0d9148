/*
 * Adds up timings of each recolour over a session and formats them into one log line; Reset starts
 * a new tally.
 */
namespace Minimap
{
    // The cost of following the water over a session: how many recolours there were, how
    // many of them touched the shoreline only, and how long the upload on the main thread and
    // the colouring on the worker took.
    internal sealed class RecolourStats
    {
        /// <summary>
        /// Running totals; Summary turns them into averages by dividing by Count.
        /// </summary>
        private double _uploadMs, _colourMs;
        internal int Count { get; private set; }
        internal float MaxUploadMs { get; private set; }
        internal int InPlace { get; private set; }

        internal void Add(float uploadMs, float colourMs, bool inPlace)
        {
            Count++;
            if (inPlace) InPlace++;
            _uploadMs += uploadMs; _colourMs += colourMs;
            // Only the upload time keeps a maximum; colouring has its average alone.
            if (uploadMs > MaxUploadMs) MaxUploadMs = uploadMs;
        }

        internal void Reset() { Count = 0; InPlace = 0; MaxUploadMs = 0; _uploadMs = _colourMs = 0; }

        // The summary the log gets, or null with nothing to report.
        internal string Summary(string scene)
        {
            // Returning null when there were no recolours also keeps the averages from dividing by
            // zero.
            if (Count == 0) return null;
            return $"Followed the water on {scene}: {Count} recolours ({InPlace} shoreline-only); "
                + $"upload {_uploadMs / Count:0.0} ms on average, "
                + $"{MaxUploadMs:0.0} ms at most (main thread); colouring {_colourMs / Count:0} ms on average (worker).";
        }
    }
}
