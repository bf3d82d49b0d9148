/*
 * Holds the game's Paused input mode on while the layout editor is open. Tick runs every frame,
 * keeps the mode enabled through an EditInputHold, and releases it when editing ends. Every call
 * into the game's input API goes through Try, so the first exception disables the feature for the
 * session and logs one warning. StopLocalGolfer separately zeroes the local player's movement
 * vectors.
 */
using UnityEngine;

namespace Minimap
{
    // Uses the game's own paused input mode while the layout editor is open, so the
    // player's game input is held back while editing.
    //
    // The mode's enum member is looked up by name once and cached.
    internal static class EditInput
    {
        /// <summary>
        /// Once set it is never cleared, so after the first failure KeepOn is never attempted
        /// again.
        /// </summary>
        private static bool _broken;

        private static bool _resolved;
        private static InputMode _paused;

        // Whether the paused input mode was on at the last check while editing.
        internal static bool MenuModeOn { get; private set; }

        // Called every frame, whether the editor is open or not, so closing the editor
        // releases the mode this mod took.
        internal static void Tick(bool editing)
        {
            // The not-editing branch runs even when _broken is set: MenuModeOn is cleared every
            // time, and Disable runs only when Hold.Release() returns true.
            if (!editing) { MenuModeOn = false; if (Hold.Release()) Try(Disable); return; }
            if (_broken || !GameAccess.FeatureWorks(
                "pausing game input with the game's menu input mode while editing the layout")) return;
            Try(KeepOn);
        }

        // Enables the mode when the hold says it's needed, then reads the live state.
        private static void KeepOn()
        {
            // The mode is read again after enabling, so MenuModeOn reflects the game's actual
            // state rather than the request.
            if (Hold.NeedsEnable(ModeOn())) Enable();
            MenuModeOn = ModeOn();
        }

        // Runs one step against the game's input API; the first failure is logged and
        // switches the feature off for the session.
        private static void Try(System.Action step)
        {
            try { step(); }
            catch (System.Exception e)
            {
                // MenuModeOn is cleared on every failure, but the warning is written only on the
                // first.
                MenuModeOn = false;
                if (_broken) return;
                _broken = true;
                Plugin.Log.LogWarning(
                    $"The game's menu input mode can't be used while editing the layout; skipping the player input instead ({e.GetType().Name}: {e.Message}).");
            }
        }

        /// <summary>
        /// Keeping each game-input call in its own non-inlined method means it is compiled only on
        /// its first call. That call happens while the step is running inside Try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static InputMode Paused()
        {
            // Enum.Parse throws if no member has that name; on paths called through Try that throw
            // is caught there. The result is cached only after a successful parse.
            if (!_resolved) { _paused = (InputMode)System.Enum.Parse(typeof(InputMode), "Paused"); _resolved = true; }
            return _paused;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool ModeOn() => InputManager.CurrentModeMask.HasMode(Paused());

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Enable() => InputManager.EnableMode(Paused());

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Disable() => InputManager.DisableMode(Paused());

        // The paused mode blocks new input but doesn't stop movement already under way,
        // so the local player's movement input is zeroed.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void StopLocalGolfer()
        {
            // Does nothing when there is no local player or it has no movement.
            var movement = GameManager.LocalPlayerInfo != null ? GameManager.LocalPlayerInfo.Movement : null;
            if (movement == null) return;
            // Both the processed and the raw move vectors are cleared.
            movement.moveVector2d = Vector2.zero;
            movement.rawMoveVector2d = Vector2.zero;
        }

        /// <summary>
        /// Static, so one hold is shared by every Tick for the session.
        /// </summary>
        private static readonly EditInputHold Hold = new EditInputHold();
    }
}
