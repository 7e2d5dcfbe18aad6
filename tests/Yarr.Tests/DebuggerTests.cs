/*
 * Runs evaluations with a debugger whose handler records each stop as the form followed by the
 * call-stack depths, innermost first, then applies the next mode from the test's list. Evaluate
 * attaches the debugger only for its own call, so the definitions made in the constructor never
 * stop.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Yarr.Tests
{
    public class DebuggerTests
    {
        private Environment environment = Environment.MakeEnvironment();
        private Debugger debugger;
        private List<string> stops = new List<string>();
        private DebuggerMode[] modes;

        public DebuggerTests()
        {
            debugger = new Debugger(new Action<IDebugger, StackFrame>(Stop));
            Runtime.EvalString("(defun g (m) (* m 2) (- m 1)) (defun f (n) (g n) (g (+ n 1)))", environment);
        }

        // Records the form and the depths of the call stack, then sets the next mode.
        private void Stop(IDebugger stopped, StackFrame frame)
        {
            string depths = string.Empty;
            foreach (StackFrame callFrame in stopped.GetCallstack())
            {
                depths += callFrame.StackDepth;
            }
            Assert.Same(frame, stopped.GetCallstack()[0]);
            stops.Add(frame.Form + " " + depths);
            // This stop is inside (g 2), so m is 2 in the frame's environment.
            if (frame.Form.ToString() == "(* m 2)")
            {
                Assert.Equal(2, Runtime.EvalString("m", frame.ExecutionEnvironment));
            }
            stopped.SetMode(modes[stops.Count - 1], frame, 1);
        }

        private object Evaluate(string text)
        {
            Runtime.Debugger = debugger;
            try
            {
                return Runtime.EvalString(text, environment);
            }
            finally
            {
                Runtime.Debugger = null;
            }
        }

        [Fact]
        public void StepInOverAndOut()
        {
            modes = new DebuggerMode[] { DebuggerMode.StepIn, DebuggerMode.StepIn, DebuggerMode.StepOut, DebuggerMode.StepOver };
            // Trace: step breaks at (f 2), and stepping in reaches (g n) and then (* m 2).
            // Stepping out with count 1 skips (- m 1) at depth 4 and stops at (g (+ n 1)) at depth
            // 3. Stepping over runs the rest, and (g 3) gives 2.
            Assert.Equal(2, Evaluate("(step (f 2))"));
            Assert.Equal(new string[] { "(f 2) 21", "(g n) 321", "(* m 2) 4321", "(g (+ n 1)) 321" }, stops);
        }

        [Fact]
        public void GoStopsAtEnabledBreakpoints()
        {
            modes = new DebuggerMode[] { DebuggerMode.Go, DebuggerMode.Go, DebuggerMode.Go };
            debugger.AddBreakpoint(environment["g"]);
            Evaluate("(f 1)");
            debugger.DisableBreakpoint(environment["g"]);
            Evaluate("(f 1)");
            debugger.EnableBreakpoint(environment["g"]);
            Evaluate("(g 1)");
            debugger.RemoveBreakpoint(environment["g"]);
            Evaluate("(f 1)");
            // The run with the breakpoint disabled and the run after removal add no stops. The
            // re-enabled breakpoint stops a top-level (g 1) at depth 1.
            Assert.Equal(new string[] { "(g n) 21", "(g (+ n 1)) 21", "(g 1) 1" }, stops);
        }

        [Fact]
        public void AbortEndsAndQuitFinishes()
        {
            modes = new DebuggerMode[] { DebuggerMode.Abort, DebuggerMode.Quit };
            Assert.Throws<OperationCanceledException>(delegate { Evaluate("(step (f 1))"); });
            // Quit at the first stop lets (f 1) finish as (g 2), which is 1. Both runs leave an
            // empty call stack.
            Assert.Equal(1, Evaluate("(step (f 1))"));
            Assert.Equal(2, stops.Count);
            Assert.Empty(debugger.GetCallstack());
        }
    }
}
