/*
 * Holds one frame's minimap view: visibility, frame, followed position and a fixed-size marker
 * list.
 */
using UnityEngine;

namespace Minimap
{
    internal sealed class ViewState
    {
        internal const int Capacity = 128;

        internal const int PlaceBudget = 88;

        internal readonly MarkerState[] Markers = new MarkerState[Capacity];

        internal bool Visible;

        internal MapFrame Frame;

        internal Vector2 FollowedWorld;

        internal int MarkerCount;

        internal void Clear()
        {
            Visible = false;
            MarkerCount = 0;
        }

        /// <summary>
        /// Returns false and drops the marker once 128 are held. Clear resets only the count, so
        /// old entries remain until they are overwritten.
        /// </summary>
        internal bool Add(in MarkerState m)
        {
            if (MarkerCount >= Capacity)
            {
                return false;
            }

            Markers[MarkerCount++] = m;
            return true;
        }
    }
}
