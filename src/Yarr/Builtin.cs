/*
 * Evaluates the built-in operators by name on arguments the runtime has already evaluated. "new"
 * builds an instance of the Type in its first argument. Every other name folds the arguments from
 * left to right: arithmetic keeps a running value, and comparisons test neighbouring pairs and
 * stop at the first false.
 */
using System;
using System.Reflection;

namespace Yarr
{
    // The operators bound by Environment.MakeEnvironment, and new. Operators go through
    // C# dynamic, so that .NET operator overloads apply. Comparisons hold for each neighbouring pair.
    public class Builtin
    {
        private string name;

        public Builtin(string name)
        {
            this.name = name;
        }

        public object Apply(object[] args)
        {
            // The constructor's arguments are everything after the type. DoNotWrapExceptions lets
            // an exception thrown by the constructor surface as itself.
            if (name == "new")
            {
                object[] constructorArgs = new object[args.Length - 1];
                Array.Copy(args, 1, constructorArgs, 0, constructorArgs.Length);
                return ((Type)args[0]).InvokeMember(null, BindingFlags.CreateInstance | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DoNotWrapExceptions, null, null, constructorArgs);
            }
            // With one argument the loop never runs, so that argument comes back unchanged, even
            // for a comparison. Example: (- 10 3 2) gives 7 and then 5.
            dynamic result = args[0];
            for (int i = 1; i < args.Length; i++)
            {
                dynamic arg = args[i];
                dynamic previous = args[i - 1];
                switch (name)
                {
                    case "+":
                        result = result + arg;
                        break;
                    case "-":
                        result = result - arg;
                        break;
                    case "*":
                        result = result * arg;
                        break;
                    // Dynamic binding uses the runtime types, so two ints divide as integers: (/ 7
                    // 2) gives 3.
                    case "/":
                        result = result / arg;
                        break;
                    case "<":
                        result = previous < arg;
                        break;
                    case ">":
                        result = previous > arg;
                        break;
                    case "<=":
                        result = previous <= arg;
                        break;
                    case ">=":
                        result = previous >= arg;
                        break;
                    // Any name not matched above, "=" among them, compares with dynamic ==.
                    default:
                        result = previous == arg;
                        break;
                }
                // Example: (< 1 3 2) finds 3 < 2 false on the second pair and returns false
                // without looking further.
                if (result is bool && !(bool)result)
                {
                    break;
                }
            }
            return result;
        }

        public override string ToString()
        {
            return "#<builtin " + name + ">";
        }
    }
}
