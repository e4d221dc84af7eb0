/*
 * Profiles a sequence of named steps by timer ticks, managed heap size or both, depending on the
 * CountTime and CountMem bits. A caller brackets each pass with Start and records each step with
 * Next(index) as the change since the previous mark. The caller also calls Loop once per pass;
 * after the interval passes, Print logs all values and zeroes them. Every public method is
 * compiled out unless PROFILE is defined.
 */
using System.Diagnostics;

namespace Fendatro {
    public class Metric {
        public const int CountMem = 1;
        public const int CountTime = 2;

        readonly string[] names;
        readonly int[] ticks;
        readonly int[] mem;
        readonly int interval;

        long nextLoopTick;
        long lastLoopTick;
        long lastMem;
        long startMem;
        long lastTick;
        long startTick;
        readonly int countBits;

        public Metric(string[] items, int flag, float showInterval = 0) {
            this.countBits = flag;
            this.names = items;
            if ((countBits & CountTime) != 0) { ticks = new int[names.Length]; }
            if ((countBits & CountMem) != 0) { mem = new int[names.Length]; }
            // The interval is in Stopwatch ticks. With the default of 0, Loop prints whenever the
            // timestamp has advanced.
            interval = (int)(Stopwatch.Frequency * showInterval);
            lastLoopTick = Stopwatch.GetTimestamp();
            nextLoopTick = lastLoopTick + interval;
        }

        public Metric(string item, int flag, float showInterval = 0) : this(new string[] { item }, flag, showInterval) { }

        [Conditional("PROFILE")]
        public void Start() {
            if ((countBits & CountTime) != 0) {
                lastTick = startTick = Stopwatch.GetTimestamp();
            }
            if ((countBits & CountMem) != 0) {
                lastMem = startMem = System.GC.GetTotalMemory(false);
            }
        }

        [Conditional("PROFILE")]
        public void Next(int index) {
            if ((countBits & CountTime) != 0) {
                long thisTick = Stopwatch.GetTimestamp();
                // Each slot holds only the latest delta for its step, not a sum, until Print
                // zeroes it.
                ticks[index] = (int)(thisTick - lastTick);
                lastTick = thisTick;
            }
            if ((countBits & CountMem) != 0) {
                long mem = System.GC.GetTotalMemory(false);
                this.mem[index] = (int)(mem - lastMem);
                lastMem = mem;
            }
        }

        [Conditional("PROFILE")]
        public void Stop() {
            // Rewinds the marks to the Start values, so a Next called before the next Start
            // measures from that earlier Start.
            lastMem = startMem;
            lastTick = startTick;
        }

        [Conditional("PROFILE")]
        public void Loop() {
            long t = Stopwatch.GetTimestamp();
            if (t > nextLoopTick) {
                // The ticks since the last print become Print's divisor, so each step prints as a
                // fraction of the whole interval.
                int itv = (int)(t - lastLoopTick);
                lastLoopTick = t;
                nextLoopTick = t + interval;
                Print(itv);
            }
        }

        [Conditional("PROFILE")]
        public void Print() {
            // Divides ticks by ticks-per-millisecond, so times print in milliseconds.
            Print((int)(Stopwatch.Frequency / 1000));
        }

        /// <summary>
        /// Reading a value resets it to zero.
        /// </summary>
        void Print(int scale) {
            string line = "metric:";
            for (int i = 0; i < names.Length; i++) {
                // Wraps the line before items 5, 9, 13 and so on.
                if ((i >= 4) && ((i - 1) % 4 == 0)) { line += "\n\t"; }
                line += names[i] + "<";
                if ((countBits & CountTime) != 0) {
                    line += ((float)ticks[i] / scale).ToString();
                    ticks[i] = 0;
                }
                if (countBits == (CountMem | CountTime)) { line += ";"; }
                if ((countBits & CountMem) != 0) {
                    line += mem[i].ToString();
                    mem[i] = 0;
                }
                line += ">";
            }
            SuperController.LogMessage(line);
        }
    }
}
