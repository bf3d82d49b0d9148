/*
 * Sizes badge parts against a background scaled to a target size, and tracks whether the player's
 * input was taken so it is given back once.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Minimap;

internal static class BadgeLayout {
    internal static void Fit(Rect part, Rect background, float size, out Vector2 sizeDelta, out Vector2 offset) {
        float longerSide = Mathf.Max(background.width, background.height);
        if (longerSide <= 0f) {
            sizeDelta = new Vector2(size, size);
            offset = Vector2.zero;
            return;
        }

        float ratio = size / longerSide;
        sizeDelta = part.size * ratio;
        offset = (part.center - background.center) * ratio;
    }
}

/// Remembers whether we disabled the player's input, so it is handed back exactly once.
internal sealed class EditInputHold {
    private bool _owned;

    /// <summary>
    /// Short-circuits: only a false modeOn sets _owned, and then it returns true.
    /// </summary>
    internal bool NeedsEnable(bool modeOn) => !modeOn && (_owned = true);

    internal bool Release() {
        bool release = _owned;
        _owned = false;
        return release;
    }
}
