namespace Minimap;

/// Display policy for the shot line and the landing fan.
internal static class ShotDisplay {
    /// Whether an estimate is needed this tick: for the line, the carry fan, or both.
    internal static bool ReadEstimate(bool showLine, bool showCarry) => showLine || showCarry;

    /// The line's state as drawn; nothing when the line is switched off.
    internal static RibbonState Drawn(RibbonState state, bool showLine) => showLine ? state : RibbonState.None;

    /// The fan is shown only when no line is drawn and the fan is visible and complete.
    internal static bool FanShown(RibbonState state, bool fanVisible, bool fanComplete) =>
        state == RibbonState.None && fanVisible && fanComplete;
}
