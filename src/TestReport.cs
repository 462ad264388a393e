using BepInEx.Logging;

namespace VelriRen
{
    /// <summary>
    /// Result tally + optional terminal echo for the integrated self-test.
    /// </summary>
    internal sealed class TestReport
    {
        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("VikingOS.SelfTest");

        private readonly Terminal _terminal;

        public TestReport(Terminal terminal)
        {
            _terminal = terminal;
        }

        public int Failures { get; private set; }
        public int Passes { get; private set; }

        public void Line(string text)
        {
            // The terminal is optional. Without one, results still go to the log.
            if (_terminal != null) _terminal.AddString(text);
            Log.LogInfo(text);
        }

        public void Check(bool ok, string what)
        {
            // Every check counts exactly once, either as a pass or as a failure.
            if (ok) { Passes++; Line("  PASS  " + what); }
            else { Failures++; Line("  FAIL  " + what); }
        }

        /// <summary>Unconditional failure - for states no `bool` can express, e.g. a check
        /// that throws rather than returning false.</summary>
        public void Fail(string what)
        {
            Failures++;
            Line("  FAIL  " + what);
        }

        public void Summary()
        {
            // Nothing was checked, so there is nothing to sum up.
            if (Passes == 0 && Failures == 0) return;
            // Any failure at all switches to the failure wording. Passes are still reported next
            // to the failures.
            Line(Failures == 0
                ? string.Format("  ---- {0} check(s) passed, none failed.", Passes)
                : string.Format("  ---- {0} passed, {1} FAILED. Do not ship this until they are understood.", Passes, Failures));
        }
    }
}
