/*
 * A flag that reads as set only on the frame it was stamped with and on the following frame.
 */
using UnityEngine;

namespace Minimap
{
    // A flag stamped with the frame it was set on: it reads as set on that frame and the
    // next one, and lapses on its own after that.
    internal struct FrameGate
    {
        private int _frame;
        private bool _on;

        /// <summary>
        /// Each call overwrites both the value and the stamp.
        /// </summary>
        internal void Set(bool on, int frame) { _on = on; _frame = frame; }

        // "on" for the frame it was set on and the next one; after that it lapses on its own.
        internal bool On(int frame) { int age = frame - _frame; return _on && age >= 0 && age <= 1; }
    }
}
