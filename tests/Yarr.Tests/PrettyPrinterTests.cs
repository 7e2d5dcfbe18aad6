/*
 * Checks the pretty printer's line breaking by reading one form from text and printing it through
 * the environment's pprint dispatch table, both when the form fits on one line and when it
 * doesn't.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Yarr.Tests
{
    public class PrettyPrinterTests
    {
        private Environment environment = Environment.MakeEnvironment();

        private string Pprint(string text)
        {
            PrintState state = new PrintState(25, 2, (Dictionary<Type, PrintMacro>)environment["*pprint-dispatch*"]);
            // Only the first form read is printed; any later forms in the text are ignored.
            PrettyPrinter.PprintDispatch(Reader.Read(text)[0], state, environment);
            return state.ToString();
        }

        [Fact]
        public void ShortFormOnOneLine()
        {
            // The doubled space and newline between elements are collapsed to single spaces, while
            // the space inside the string literal is kept.
            Assert.Equal("(f \"a b\" 2)", Pprint("(f  \"a b\"\n 2)"));
        }

        [Fact]
        public void LongDefunOverSeveralLines()
        {
            // Too long for one line, so each element goes on its own line, indented two more
            // spaces per nesting level, while short sublists such as (n) stay whole.
            Assert.Equal("(defun\n  fact\n  (n)\n  (if\n    (< n 2)\n    1\n    (* n (fact (- n 1)))))",
                Pprint("(defun fact (n) (if (< n 2) 1 (* n (fact (- n 1)))))"));
        }
    }
}
