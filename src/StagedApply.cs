/*
 * Tracks which part of a multi-part build a caller is owed, restarting whenever the version it
 * passes changes.
 */
using UnityEngine;

namespace Minimap
{
    // Hands out the parts of a build one per call, in order; a new
    // version restarts from the first part.
    internal sealed class StagedApply
    {
        private readonly int _parts;

        private int _next;
        private int _version = int.MinValue;

        internal StagedApply(int parts)
        {
            _parts = parts;
        }

        // The part owed next, or -1 when the pass is finished.
        internal int Next(int version)
        {
            if (version != _version)
            {
                _version = version;
                _next = 0;
            }

            // With 3 parts and version 7, calls give 0, 1, 2 and then -1 until a different version
            // restarts at 0.
            return _next < _parts ? _next++ : -1;
        }
    }
}
