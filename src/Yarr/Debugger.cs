/*
 * The evaluator pushes a frame for each list form it enters and pops it when it leaves. On each
 * push the debugger decides whether to call its handler. It breaks when the new frame is no deeper
 * than the depth chosen by SetMode, or when the head of the form names a function with an enabled
 * breakpoint. The handler reads the frames and calls SetMode to choose how evaluation goes on.
 * Quit suppresses every later break, and Abort throws once the handler returns.
 */
using System;
using System.Collections.Generic;

namespace Yarr
{
    public enum DebuggerMode
    {
        StepIn,
        StepOver,
        StepOut,
        Go,
        Quit,
        Abort
    }

    public interface IDebugger
    {
        StackFrame[] GetCallstack();
        void SetMode(DebuggerMode mode, StackFrame frame, int count);
        void AddBreakpoint(object function);
        void EnableBreakpoint(object function);
        void DisableBreakpoint(object function);
        void RemoveBreakpoint(object function);
    }

    public class StackFrame
    {
        private Cons form;
        private Environment executionEnvironment;
        private int stackDepth;

        public StackFrame(Cons form, Environment executionEnvironment, int stackDepth)
        {
            this.form = form;
            this.executionEnvironment = executionEnvironment;
            this.stackDepth = stackDepth;
        }

        public Cons Form
        {
            get { return form; }
        }

        public Environment ExecutionEnvironment
        {
            get { return executionEnvironment; }
        }

        public int StackDepth
        {
            get { return stackDepth; }
        }
    }

    // Told by the evaluator of each list form it enters and leaves; breaks by calling
    // the handler with the current frame, as the mode and the breakpoints say.
    public class Debugger : IDebugger
    {
        private Action<IDebugger, StackFrame> handler;
        private List<StackFrame> frames = new List<StackFrame>();
        private Dictionary<object, bool> breakpoints = new Dictionary<object, bool>();
        private DebuggerMode mode = DebuggerMode.Go;
        /// <summary>
        /// Frames at this depth or shallower break. int.MaxValue breaks on every form and 0 breaks
        /// on none, since the outermost frame has depth 1.
        /// </summary>
        private int breakDepth;

        public Debugger(Action<IDebugger, StackFrame> handler)
        {
            this.handler = handler;
        }

        public StackFrame[] GetCallstack()
        {
            // Reversed so that index 0 is the innermost frame.
            StackFrame[] callstack = frames.ToArray();
            Array.Reverse(callstack);
            return callstack;
        }

        public void SetMode(DebuggerMode mode, StackFrame frame, int count)
        {
            this.mode = mode;
            switch (mode)
            {
                case DebuggerMode.StepIn:
                    breakDepth = int.MaxValue;
                    break;
                case DebuggerMode.StepOver:
                    // StepOver breaks on the next form no deeper than the given frame, skipping
                    // everything that form calls.
                    breakDepth = frame.StackDepth;
                    break;
                case DebuggerMode.StepOut:
                    // Example: from a frame at depth 4 with count 1, the next break comes at depth
                    // 3 or less.
                    breakDepth = frame.StackDepth - count;
                    break;
                default:
                    breakDepth = 0;
                    break;
            }
        }

        public void AddBreakpoint(object function)
        {
            // The keys are the function values themselves, so a breakpoint follows the object and
            // not a name.
            breakpoints[function] = true;
        }

        public void EnableBreakpoint(object function)
        {
            AddBreakpoint(function);
        }

        public void DisableBreakpoint(object function)
        {
            breakpoints[function] = false;
        }

        public void RemoveBreakpoint(object function)
        {
            breakpoints.Remove(function);
        }

        internal void Enter(Cons form, Environment environment)
        {
            StackFrame frame = new StackFrame(form, environment, frames.Count + 1);
            frames.Add(frame);
            Symbol head = form.Car as Symbol;
            // The head symbol is looked up in the form's own environment; a form whose head is not
            // a symbol can stop only by depth.
            object function = head == null ? null : environment.GetValue(head);
            bool enabled;
            if (mode != DebuggerMode.Quit && (frame.StackDepth <= breakDepth || (function != null && breakpoints.TryGetValue(function, out enabled) && enabled)))
            {
                // The handler's own evaluations run without a debugger.
                Runtime.Debugger = null;
                try
                {
                    // If the debugger stayed attached, an EvalString called from the handler would
                    // reset the mode to Go, and its forms would be pushed and broken on here.
                    handler(this, frame);
                }
                finally
                {
                    Runtime.Debugger = this;
                }
                // Abort is acted on only after the handler returns. The frame pushed above is
                // still popped by the evaluator's finally.
                if (mode == DebuggerMode.Abort)
                {
                    throw new OperationCanceledException("Evaluation aborted");
                }
            }
        }

        internal void Leave()
        {
            frames.RemoveAt(frames.Count - 1);
        }
    }
}
