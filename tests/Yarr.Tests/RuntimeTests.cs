/*
 * Drives the interpreter end to end by passing source strings to Runtime.EvalString against one
 * environment field, so symbols defined by defun or setq earlier in a test stay visible to its
 * later calls. The tests also cover .NET interop (constructors, overloaded operators, static and
 * instance members), the exceptions raised by bad input, what the reader yields for each literal
 * kind, and the member-name lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Yarr.Tests
{
    public class RuntimeTests
    {
        private Environment environment = Environment.MakeEnvironment();

        [Fact]
        public void RecursiveDefun()
        {
            // The definition has to be evaluated before the calls below can find fact.
            Runtime.EvalString("(defun fact (n) (if (< n 2) 1 (* n (fact (- n 1)))))", environment);
            Assert.Equal(120, Runtime.EvalString("(fact 5)", environment));
            Assert.Equal(1, Runtime.EvalString("(fact 1)", environment));
            // The comparison takes more than two arguments and is true only when each adjacent
            // pair is in order.
            Assert.Equal(true, Runtime.EvalString("(< 1 2 3)", environment));
            Assert.Equal(false, Runtime.EvalString("(< 2 1 3)", environment));
        }

        [Fact]
        public void OverLoadThroughInterop()
        {
            StringWriter output = new StringWriter();
            TextWriter standardOutput = Console.Out;
            // Output written by the OverLoad operators is captured here, and the finally block
            // restores the console even if evaluation throws.
            Console.SetOut(output);
            object sum;
            OverLoad.Over counter = new OverLoad.Over(1);
            OverLoad.Over before;
            try
            {
                sum = Runtime.EvalString("(+ (new OverLoad.Over 2) (new OverLoad.Over 3))", environment);
                // Postfix increment yields the value from before the operator ran, so before is 1
                // and counter becomes 2.
                before = counter++;
            }
            finally
            {
                Console.SetOut(standardOutput);
            }
            Assert.Equal("5", sum.ToString());
            // The addition message comes from the evaluated +, and the increment message from
            // counter++ above.
            Assert.Equal("addition" + System.Environment.NewLine + "increment", output.ToString().Trim());
            Assert.Equal("1", before.ToString());
            Assert.Equal("2", counter.ToString());
            Assert.Equal(10, Runtime.EvalString("(OverLoad.TestClass.GetX)", environment));
            // Several forms in one string return the last form's value: after SetY 8, theY minus 1
            // gives 7.
            Assert.Equal(7, Runtime.EvalString("(setq test (new OverLoad.TestClass 7)) (test.SetY 8) (- (test.theY) 1)", environment));
        }

        [Fact]
        public void ErrorsSayWhatIsWrong()
        {
            Exception unbound = Assert.Throws<InvalidOperationException>(delegate { Runtime.EvalString("(+ 1 nothing)", environment); });
            Assert.Contains("nothing", unbound.Message);
            // An unclosed list and a surplus closing paren are both rejected by the reader.
            Assert.Throws<FormatException>(delegate { Runtime.EvalString("(+ 1 (* 2 3)", environment); });
            Assert.Throws<FormatException>(delegate { Runtime.EvalString("(+ 1 2))", environment); });
            Assert.Throws<MissingMethodException>(delegate { Runtime.EvalString("(System.Math.Nothing 1)", environment); });
        }

        [Fact]
        public void ReaderReadsEachKind()
        {
            // Covers an integer, a negative double, an escaped quote, a character literal, line
            // and block comments, a nested list and the quote shorthand.
            List<object> forms = Reader.Read("12 -1.5 \"a\\\"b\" #\\x ; comment\n #| block |# (a (b \"c\")) 'x");
            Assert.Equal(new object[] { 12, -1.5, "a\"b", 'x' }, forms.GetRange(0, 4));
            Assert.Equal("(a (b \"c\"))", forms[4].ToString());
            Assert.Equal("(quote x)", forms[5].ToString());
            // Comments yield no forms, leaving exactly six.
            Assert.Equal(6, forms.Count);
        }

        [Fact]
        public void MemberNamesForCodeSense()
        {
            string[] math = Runtime.GetMemberNames("System.Math", environment);
            Assert.Contains("Max", math);
            Assert.Contains("PI", math);
            // Constructors and property accessor methods are left out of the names.
            Assert.DoesNotContain(".ctor", math);
            Assert.DoesNotContain(math, delegate(string name) { return name.StartsWith("get_"); });
            Runtime.EvalString("(setq text \"abc\")", environment);
            // For a variable name, the members of its value's type are listed.
            Assert.Contains("Length", Runtime.GetMemberNames("text", environment));
            Assert.Equal(new SortedSet<string>(new string[] { "GetX", "x" }), new SortedSet<string>(Runtime.GetMemberNames("OverLoad.TestClass", environment)));
            // A name that resolves to nothing gives null instead of an empty array.
            Assert.Null(Runtime.GetMemberNames("nothing", environment));
        }
    }
}
