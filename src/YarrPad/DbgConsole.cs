/*
 * A debugger window that steps through a running Lisp program. InitDebugger must be called after
 * construction. It captures the debugger's call stack, points the embedded console at the first
 * frame's environment and sets step-in mode. It then reads the pretty-print dispatch table from
 * the current frame's environment and fills the breakpoint list, the call stack list and the form
 * view. Picking a stack frame rebinds the console and reprints that frame's form, and each step,
 * go, quit or abort button hands a mode and the selected frame to the debugger before closing the
 * window. Breakpoints and window position live in static fields shared by every instance, so both
 * carry over to the next debugger window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Yarr.YarrPad
{
    public partial class DbgConsole : Window
    {
        /// <summary>
        /// A value of zero means "not recorded yet": the first window keeps its own placement and
        /// stores it, and later windows are moved to the last stored position.
        /// </summary>
        private static double left;
        private static double top;

        private StackFrame[] debugCallStack;
        private Environment topEnvironment;
        private Dictionary<Type, PrintMacro> pprintDispatcher;
        private IDebugger yarrDebugger;

        /// <summary>
        /// Maps each breakpoint symbol to its enabled flag and is shared by every debugger window;
        /// every read and write takes a lock on this dictionary.
        /// </summary>
        private static Dictionary<Symbol, bool> bkptSymbols = new Dictionary<Symbol, bool>();

        public Dictionary<Type, PrintMacro> PPrintDispatcher
        {
            get { return pprintDispatcher; }
            set { pprintDispatcher = value; }
        }

        public Environment TopEnvironment
        {
            get { return topEnvironment; }
            set { topEnvironment = value; }
        }

        public DbgConsole()
        {
            InitializeComponent();
            // Because 0 is the "unset" marker, a window last left at exactly 0 on an axis is not
            // restored there, and the new window's own value is stored instead.
            if (top == 0)
            {
                top = this.Top;
            }
            else
            {
                this.Top = top;
            }
            if (left == 0)
            {
                left = this.Left;
            }
            else
            {
                this.Left = left;
            }
        }


        /// <summary>
        /// Indexes the call stack at 0, so the debugger must return at least one frame. The console
        /// gets the first frame's environment, but breakpoint lookups and the dispatch table use
        /// currentFrame's environment. The dispatch table is read before PrettyPrintForm(0) so the
        /// first form is formatted with it.
        /// </summary>
        public void InitDebugger(IDebugger debugger, StackFrame currentFrame)
        {
            yarrDebugger = debugger;

            debugCallStack = debugger.GetCallstack();
            bugConsole.console.Environment = debugCallStack[0].ExecutionEnvironment;
            topEnvironment = currentFrame.ExecutionEnvironment;
            yarrDebugger.SetMode(DebuggerMode.StepIn, currentFrame, 0);

            // A missing or null entry leaves the table null, and PrettyPrintForm then falls back
            // to plain ToString; a value of any other type makes this cast throw
            // InvalidCastException.
            pprintDispatcher = (Dictionary<Type, PrintMacro>)topEnvironment["*pprint-dispatch*"];
            UpdateBreakpoints();
            // Setting SelectedIndex inside UpdateCallStack can raise callStack_SelectionChanged,
            // which also rebinds the console and reprints the form.
            UpdateCallStack();
            PrettyPrintForm(0);
        }


        /// <summary>
        /// Without a dispatch table the frame's form is shown via ToString. Otherwise PrettyPrinter
        /// writes into a PrintState built with the table, using the frame's own environment, and
        /// the text box shows the accumulated result.
        /// </summary>
        private void PrettyPrintForm(int stackIndex)
        {
            if (pprintDispatcher == null)
            {
                this.bugForm.Text = debugCallStack[stackIndex].Form.ToString();
            }
            else
            {
                PrintState state = new PrintState(25, 2, pprintDispatcher);
                PrettyPrinter.PprintDispatch(debugCallStack[stackIndex].Form, state, debugCallStack[stackIndex].ExecutionEnvironment);
                this.bugForm.Text = state.ToString();
            }
        }

        private void UpdateBreakpoints()
        {
            breakPoints.Items.Clear();
            lock (bkptSymbols)
            {
                foreach (Symbol symbol in bkptSymbols.Keys)
                {
                    // " enabled" and "disabled" both take 8 characters, so with ": " every symbol
                    // name starts at character 10, e.g. "disabled: foo". ToggleBreakpoint and
                    // RemoveBreakpoint recover the symbol with Substring(10) and depend on this
                    // layout.
                    breakPoints.Items.Add(string.Format(CultureInfo.CurrentCulture, "{0}: {1}",
                        bkptSymbols[symbol] ? " enabled" : "disabled", symbol.Name));
                }
            }
            // With no breakpoints listed, there is nothing to toggle or remove, so both menu items
            // are disabled.
            if (breakPoints.Items.Count == 0)
            {
                ToggleBkptMenu.IsEnabled = false;
                RemoveBkptMenu.IsEnabled = false;
            }
            else
            {
                ToggleBkptMenu.IsEnabled = true;
                RemoveBkptMenu.IsEnabled = true;
            }
        }

        private void UpdateCallStack()
        {
            callStack.Items.Clear();
            foreach (StackFrame frame in debugCallStack)
            {
                string frameString = frame.Form.ToString();
                // Long forms are cut so no entry exceeds 39 characters: a 50-character form
                // becomes its first 35 characters plus " ..." (35 + 4 = 39).
                if (frameString.Length > 40)
                {
                    frameString = frameString.Substring(0, 35) + " ...";
                }
                // The depth is right-aligned in four columns, e.g. depth 3 shows as "[   3] (foo
                // x)".
                callStack.Items.Add(string.Format(CultureInfo.CurrentCulture, "[{0,4}] {1}",
                    frame.StackDepth, frameString));
            }
            callStack.SelectedIndex = 0;
        }

        /// <summary>
        /// The symbol is parsed back from the selected list text and looked up in the current
        /// frame's environment. The flag flips and the debugger is told to enable or disable the
        /// breakpoint only when that value is non-null and the symbol is in the map. The list is
        /// redrawn even if nothing changed.
        /// </summary>
        private void ToggleBreakpoint()
        {
            if (breakPoints.SelectedIndex >= 0)
            {
                Symbol symbol = Symbol.FromName(((string)breakPoints.Items[breakPoints.SelectedIndex]).Substring(10).Trim());
                bool enabled;
                object lispVal = topEnvironment[symbol];
                bool symbolFound;
                lock (bkptSymbols)
                {
                    symbolFound = bkptSymbols.ContainsKey(symbol);
                }
                if (lispVal != null)
                {
                    if (symbolFound)
                    {
                        lock (bkptSymbols)
                        {
                            // The flip and the read of the new flag happen under one lock, so the
                            // debugger call below acts on exactly the value just stored, even
                            // though it runs outside the lock.
                            enabled = bkptSymbols[symbol] = !bkptSymbols[symbol];
                        }
                        if (enabled)
                        {
                            yarrDebugger.EnableBreakpoint(lispVal);
                        }
                        else
                        {
                            yarrDebugger.DisableBreakpoint(lispVal);
                        }
                    }
                }
                UpdateBreakpoints();
            }
        }

        /// <summary>
        /// The breakpoint is dropped from the debugger first and from the map second, and the list
        /// is redrawn only when a removal happened. An unbound symbol or one missing from the map
        /// leaves both untouched.
        /// </summary>
        private void RemoveBreakpoint()
        {
            if (breakPoints.SelectedIndex < 0)
            {
                return;
            }
            Symbol symbol = Symbol.FromName(((string)breakPoints.Items[breakPoints.SelectedIndex]).Substring(10).Trim());
            object lispVal = topEnvironment[symbol];
            bool symbolFound;
            lock (bkptSymbols)
            {
                symbolFound = bkptSymbols.ContainsKey(symbol);
            }
            if (lispVal != null)
            {
                if (symbolFound)
                {
                    yarrDebugger.RemoveBreakpoint(lispVal);
                    lock (bkptSymbols)
                    {
                        // The lock was released after the first check, so membership is tested
                        // again before removing.
                        if (bkptSymbols.ContainsKey(symbol))
                        {
                            bkptSymbols.Remove(symbol);
                        }
                    }
                    UpdateBreakpoints();
                }
            }
        }

        /// <summary>
        /// Prompts for a symbol name. The breakpoint is registered only when the symbol has a
        /// non-null value in the current frame's environment. Cancelling or entering empty text
        /// does nothing, while an unbound name just redraws the list.
        /// </summary>
        private void AddBreakpoint()
        {
            InputDlg dlg = new InputDlg("Add Breakpoint", "Breakpoint:");
            bool? res = dlg.ShowDialog();
            // ShowDialog returns a nullable bool, and only an explicit true counts as OK; null and
            // false both mean cancel.
            if (res.HasValue && res.Value)
            {
                if (!string.IsNullOrEmpty(dlg.InputText))
                {
                    Symbol symbol = Symbol.FromName(dlg.InputText);
                    object lispVal = topEnvironment.GetValue(symbol);
                    if (lispVal != null)
                    {
                        yarrDebugger.AddBreakpoint(lispVal);
                        lock (bkptSymbols)
                        {
                            // Indexer assignment adds or overwrites, so adding an existing symbol
                            // again just marks it enabled rather than throwing.
                            bkptSymbols[symbol] = true;
                        }
                    }
                    UpdateBreakpoints();
                }
            }
        }

        /// <summary>
        /// The reprint is in finally, so the form view is refreshed for the newly selected frame
        /// even if rebinding the console throws.
        /// </summary>
        private void callStack_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                bugConsole.console.Environment = debugCallStack[callStack.SelectedIndex].ExecutionEnvironment;
            }
            finally
            {
                PrettyPrintForm(callStack.SelectedIndex);
            }
        }

        /// <summary>
        /// Like every mode button below, this hands the debugger the selected frame and closes the
        /// window in finally, so the window closes even when SetMode throws.
        /// </summary>
        private void stepIn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                yarrDebugger.SetMode(DebuggerMode.StepIn, debugCallStack[callStack.SelectedIndex], -1);
            }
            finally
            {
                this.Close();
            }
        }

        private void stepOver_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                yarrDebugger.SetMode(DebuggerMode.StepOver, debugCallStack[callStack.SelectedIndex], -1);
            }
            finally
            {
                this.Close();
            }
        }

        private void stepOut_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Step-out passes 1 as the last argument, while the other buttons pass -1 and
                // InitDebugger passes 0.
                yarrDebugger.SetMode(DebuggerMode.StepOut, debugCallStack[callStack.SelectedIndex], 1);
            }
            finally
            {
                this.Close();
            }
        }

        private void debugGo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                yarrDebugger.SetMode(DebuggerMode.Go, debugCallStack[callStack.SelectedIndex], -1);
            }
            finally
            {
                this.Close();
            }
        }

        private void debugQuit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                yarrDebugger.SetMode(DebuggerMode.Quit, debugCallStack[callStack.SelectedIndex], -1);
            }
            finally
            {
                this.Close();
            }
        }

        private void debugAbort_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                yarrDebugger.SetMode(DebuggerMode.Abort, debugCallStack[callStack.SelectedIndex], -1);
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// Runs on every move so the static position is current when the next debugger window is
        /// created.
        /// </summary>
        private void YarrDbg_LocationChanged(object sender, EventArgs e)
        {
            left = Left;
            top = Top;
        }

        /// <summary>
        /// Double-clicking an entry does the same as the Toggle menu item on the current selection.
        /// </summary>
        private void breakPoints_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ToggleBreakpoint();
        }


        private void AddBkpt_Click(object sender, RoutedEventArgs e)
        {
            AddBreakpoint();
        }

        private void ToggleBkpt_Click(object sender, RoutedEventArgs e)
        {
            ToggleBreakpoint();
        }

        private void RemoveBkpt_Click(object sender, RoutedEventArgs e)
        {
            RemoveBreakpoint();
        }
    }
}
