/*
 * Holds values for the few most recently used levels in a list ordered from newest to oldest,
 * releasing whatever falls past the kept count.
 */
using System;
using System.Collections.Generic;

namespace Minimap;

/// <summary>
/// Keeps derived caches for the most recently used levels. Beyond the kept count, the least
/// recently used one is released.
/// </summary>
internal sealed class LevelSlots<T> where T : class
{
    private readonly int _keep;
    private readonly Action<T> _release;
    private readonly List<(float level, T value)> _slots = [];

    internal LevelSlots(int keep, Action<T> release)
    {
        // At least one value is always kept.
        _keep = Math.Max(1, keep);
        _release = release;
    }

    /// <summary>
    /// Levels match by exact float equality. A hit moves to the front; a miss makes a value, puts
    /// it first and releases from the back until the count fits.
    /// </summary>
    internal T Get(float level, Func<T> make, out bool made)
    {
        for (var i = 0; i < _slots.Count; i++)
        {
            if (_slots[i].level != level) continue;
            var found = _slots[i];
            _slots.RemoveAt(i);
            _slots.Insert(0, found);
            made = false;
            return found.value;
        }

        var value = make();
        _slots.Insert(0, (level, value));
        while (_slots.Count > _keep)
        {
            var old = _slots[^1].value;
            _slots.RemoveAt(_slots.Count - 1);
            _release?.Invoke(old);
        }

        made = true;
        return value;
    }

    internal void Clear()
    {
        foreach (var slot in _slots)
        {
            _release?.Invoke(slot.value);
        }

        _slots.Clear();
    }
}
