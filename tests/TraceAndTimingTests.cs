/*
 * Checks the static trace hub and the timing helpers. Trace output goes to a text listener with
 * level filtering and is also forwarded to a delegate. Latch set-tracing can be switched on
 * through the manager's trace level. A temperature shadow tells callers when a fresh reading is
 * due, and the delay and code timers measure wall-clock time with real sleeps.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Agilent.Physics.Logging;
using Agilent.Physics.Timing;
using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.ObtPhysics.NG.Core.Util;
using Xunit;

namespace InstrumentSupport.Tests
{
    /// <summary>
    /// PhysicsTrace holds its listener, delegate and level in static state, so every test in this
    /// collection runs serially. Otherwise two tests would capture each other's output.
    /// </summary>
    [CollectionDefinition("Trace", DisableParallelization = true)]
    public class TraceCollection { }

    [Collection("Trace")]
    public class TraceAndTimingTests
    {
        /// <summary>
        /// Counts every call it receives at any level, so the test can see how many messages were
        /// forwarded to the delegate.
        /// </summary>
        class CountingTrace : IPhysicsSupportTrace
        {
            public int Count;
            public SourceLevels TraceLevel { get; set; }
            public void Trace(TraceEventType traceEventType, string traceData) { Count++; }
            public void Trace(TraceEventType traceEventType, string formatStr, params object[] formatValues) { Count++; }
            public void TraceException(string context, System.Exception exception) { Count++; }
        }

        [Fact]
        public void ListenerGetsPrefixedLinesFilteredByLevel()
        {
            var text = new StringWriter();
            var forwarded = new CountingTrace();
            PhysicsTrace.AddTraceListener(new TextWriterTraceListener(text));
            PhysicsTrace.TraceDelegate = forwarded;
            // The level set here also reaches the delegate, which the final assertion expects to
            // show Warning.
            PhysicsTrace.TraceLevel = PhysicsTrace.ConvertIntToTraceLevel(7);
            try
            {
                PhysicsTrace.Trace(TraceEventType.Warning, "first {0}", 1);
                PhysicsTrace.Trace(TraceEventType.Information, "hidden");
                // The exception is written as an "Ex: " line carrying its message.
                PhysicsTrace.TraceException("ctx", new System.Exception("boom"));
                PhysicsTrace.Trace(TraceEventType.Error, "second");
            }
            finally
            {
                // Resets the static hub in finally so that a failed assertion cannot leave this
                // listener or delegate attached for the next test. Passing null detaches the
                // listener.
                PhysicsTrace.TraceDelegate = null;
                PhysicsTrace.AddTraceListener(null);
                PhysicsTrace.TraceLevel = SourceLevels.Error;
            }

            string[] lines = text.ToString().Split(System.Environment.NewLine);
            Assert.Contains("Log: first 1", lines);
            Assert.Contains("Ex: boom", lines);
            Assert.Contains("Log: second", lines);
            Assert.DoesNotContain("hidden", text.ToString());
            // The delegate receives all four calls, including the Information message that the
            // listener filtered out.
            Assert.Equal(4, forwarded.Count);
            Assert.Equal(SourceLevels.Warning, forwarded.TraceLevel);
        }

        [Fact]
        public void SetTraceLevelTurnsLatchTracingOnOnlyForVerbose()
        {
            var text = new StringWriter();
            var manager = new TestIOManager();
            var latch = manager.CreateBackDoorDataLatchInt32("Traced");
            PhysicsTrace.AddTraceListener(new TextWriterTraceListener(text));
            PhysicsTrace.TraceLevel = SourceLevels.Error;
            try
            {
                // Verbose switches on logging of each latch set, which prints the new value in hex
                // (0x2A becomes "2A"). Dropping to Information switches it off again, so 0x2B
                // never appears.
                manager.SetTraceLevel(SourceLevels.Verbose);
                latch.Value = 0x2A;
                manager.SetTraceLevel(SourceLevels.Information);
                latch.Value = 0x2B;
            }
            finally
            {
                PhysicsTrace.AddTraceListener(null);
            }

            Assert.Contains("Log: \"Traced\" set: 2A", text.ToString());
            Assert.DoesNotContain("2B", text.ToString());
        }

        [Fact]
        public void ShadowAsksForReadingOnlyAfterItsInterval()
        {
            var shadow = new Shadow(updateIntervalSecondsLow: 1, updateIntervalSecondsHigh: 600, tempThreshHold: 45);
            // A new shadow holds no reading, so an update is needed at once.
            Assert.True(shadow.UpdateRequired());

            shadow.Update(30);
            Assert.False(shadow.UpdateRequired());
            // A reading of 30 is below the 45 threshold, and it expires after the one-second low
            // interval. The 1.1 s sleep makes an update due again.
            Thread.Sleep(1100);
            Assert.True(shadow.UpdateRequired());

            shadow.Update(50);
            Assert.Equal(50, shadow.Value);
            Assert.False(shadow.UpdateRequired());
        }

        [Fact]
        public void DelayTimerCountsDownAndExtends()
        {
            var timer = new DelayTimer(5);
            Assert.False(timer.DelayDone());
            // ExtendDelay adds to the time still left, so a 5 s delay extended by 10 leaves just
            // under 15 s.
            timer.ExtendDelay(10);
            Assert.InRange(timer.TimeLeft(), 14, 15);
            // SetDelay replaces the remaining time instead of adding to it. Once the delay has
            // passed, TimeLeft reports 0 and never a negative value.
            timer.SetDelay(0.02);
            Thread.Sleep(50);
            Assert.True(timer.DelayDone());
            Assert.Equal(0.0, timer.TimeLeft());

            // TimeAction returns the elapsed time in milliseconds. The lower bound of 29 allows
            // for the resolution of the clock against the 30 ms sleep.
            double ms = new CodeTimer().TimeAction("sleep", () => Thread.Sleep(30));
            Assert.InRange(ms, 29, 5000);
        }
    }
}
