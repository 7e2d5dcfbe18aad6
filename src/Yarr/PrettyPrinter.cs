/*
 * Pretty-prints forms into a PrintState, which collects text and tracks the current column.
 * PprintDispatch picks a print macro from the state's dispatch table by the form's exact runtime
 * type and otherwise falls back to Runtime.Print. PprintList calls PprintDispatch again for each
 * element, so each nested list decides for itself whether to break.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Yarr
{
    public delegate void PrintMacro(object form, PrintState state, Environment environment);

    public class PrintState
    {
        private int lineWidth;
        private int indentStep;
        private Dictionary<Type, PrintMacro> dispatchTable;
        private StringBuilder text = new StringBuilder();
        /// <summary>
        /// Index in text where the current line begins. Column counts from here, so the indent that
        /// NewLine writes counts toward the column.
        /// </summary>
        private int lineStart;

        public PrintState(int lineWidth, int indentStep, Dictionary<Type, PrintMacro> dispatchTable)
        {
            this.lineWidth = lineWidth;
            this.indentStep = indentStep;
            this.dispatchTable = dispatchTable;
        }

        public int LineWidth
        {
            get { return lineWidth; }
        }

        public int IndentStep
        {
            get { return indentStep; }
        }

        public Dictionary<Type, PrintMacro> DispatchTable
        {
            get { return dispatchTable; }
        }

        public int Column
        {
            get { return text.Length - lineStart; }
        }

        public void Write(string value)
        {
            text.Append(value);
        }

        public void NewLine(int indent)
        {
            text.Append('\n');
            lineStart = text.Length;
            text.Append(' ', indent);
        }

        public override string ToString()
        {
            return text.ToString();
        }
    }

    public static class PrettyPrinter
    {
        public static void PprintDispatch(object form, PrintState state, Environment environment)
        {
            PrintMacro macro;
            // The lookup uses the exact type, so a subclass of a registered type prints through
            // Runtime.Print; null prints as nil.
            if (form != null && state.DispatchTable.TryGetValue(form.GetType(), out macro))
            {
                macro(form, state, environment);
            }
            else
            {
                state.Write(Runtime.Print(form));
            }
        }

        // A list that fits on the line prints there; a longer one prints its first element,
        // then each further element on a line of its own, indented by the step.
        public static void PprintList(object form, PrintState state, Environment environment)
        {
            string text = form.ToString();
            // The fit test measures the flat text from Cons.ToString, starting at the current
            // column.
            if (state.Column + text.Length <= state.LineWidth)
            {
                state.Write(text);
                return;
            }
            // The indent is taken before the open paren is written. Example: at column 0 with step
            // 2, the elements after the first start at column 2.
            int indent = state.Column + state.IndentStep;
            Cons list = (Cons)form;
            state.Write("(");
            PprintDispatch(list.Car, state, environment);
            for (list = list.Cdr as Cons; list != null; list = list.Cdr as Cons)
            {
                state.NewLine(indent);
                PprintDispatch(list.Car, state, environment);
            }
            state.Write(")");
        }
    }
}
