/*
 * Wraps one piece of minimap work so that every run is timed through Hitches under the step's
 * name, and the first exception switches the step off for good. Run is called repeatedly by the
 * owner; once Off is set, later calls return false at once. On that failure the report callback
 * gets the reason and stack trace, and then the optional cleanup runs.
 */
using System;

namespace Minimap
{
    // A piece of minimap work with one shared rule for when it trips: log the exception
    // once, and never run it again. A failure quiets that bit of work for the rest of
    // the session instead of feeding an error into the game's loop every frame.
    internal sealed class GuardedStep
    {
        internal readonly string Name;
        private readonly Action _body;
        private readonly Action _onFail;
        /// <summary>
        /// Set only inside Run's catch, and never cleared, so a step that has failed stays off for
        /// the lifetime of this instance.
        /// </summary>
        internal bool Off { get; private set; }

        // 'onFail' is for undoing anything the step set up along the way.
        internal GuardedStep(string name, Action body, Action onFail = null)
        {
            Name = name;
            _body = body;
            _onFail = onFail;
        }

        // Runs the step unless it has already failed; on failure it switches itself off,
        // reports why and runs the cleanup. Returns whether the step ran successfully.
        internal bool Run(Action<string> report)
        {
            if (Off) return false;
            try
            {
                // Measured on the success path too - a step that runs for ages without
                // failing is exactly the hitch the timing is there to find.
                using (Hitches.Measure(Name)) _body();
                // Reached only when the body returned normally; the timing scope has already been
                // disposed and its time added to the frame's tally.
                return true;
            }
            catch (Exception ex)
            {
                // Off is set before reporting, so even if the report callback itself throws, the
                // step still stays off.
                Off = true;
                report($"Turned off for this session: {Name} failed ({ex.GetType().Name}: {ex.Message}).\n{ex.StackTrace}");
                // The undo gets its own guard, so a failing cleanup can't throw into the caller.
                if (_onFail != null)
                {
                    try { _onFail(); }
                    catch (Exception cleanupEx) { report($"Cleaning up after {Name} also failed ({cleanupEx.GetType().Name}: {cleanupEx.Message})."); }
                }
                // The failing run and every later call both return false, so a caller can't tell a
                // first failure from a step that was already off.
                return false;
            }
        }
    }
}
