/*
 * Writes tagged messages to the host log, each prefixed with a millisecond stamp from one shared
 * stopwatch. d and ResetTime are compiled out unless DEBUG_LOG is defined; m, e and u always run.
 */
using System.Diagnostics;

namespace Fendatro {
    public static class Log {
        static readonly Stopwatch sw = new Stopwatch();

        [Conditional("DEBUG_LOG")]
        public static void ResetTime() {
            sw.Reset();
            sw.Start();
        }

        static string Stamp() {
            long ms = sw.IsRunning ? sw.ElapsedMilliseconds : 0;
            // Only the last three digits of the elapsed time are shown, so 2345 ms prints as
            // [345ms]. Before ResetTime runs, the stamp is 0.
            return string.Format("[{0}ms] ", ms % 1000);
        }

        [Conditional("DEBUG_LOG")]
        public static void d(string tag, string msg) {
            SuperController.LogMessage(Stamp() + tag + " " + msg);
        }

        public static void m(string tag, string msg) {
            SuperController.LogMessage(Stamp() + tag + " " + msg);
        }

        public static void e(string tag, string msg) {
            SuperController.LogError(Stamp() + tag + " " + msg);
        }

        public static void u(string msg) {
            SuperController.LogMessage("HeelAdjust: " + msg);
        }
    }
}
