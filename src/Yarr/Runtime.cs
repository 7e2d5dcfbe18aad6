/*
 * Evaluates forms and bridges them to .NET. EvalString reads the whole text, then resets the
 * thread's debugger to Go before evaluating. Eval resolves symbols through the environment and
 * then as .NET type names, and returns other atoms unchanged. It passes lists to EvalList,
 * bracketed by the debugger's Enter and Leave when one is attached. EvalList handles the special
 * forms, dotted member access by reflection, and calls to Function and Builtin values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Yarr
{
    public static class Runtime
    {
        [ThreadStatic]
        private static Debugger debugger;

        // The debugger attached to the evaluations of this thread, or null.
        public static Debugger Debugger
        {
            get { return debugger; }
            set { debugger = value; }
        }

        // Reads the text and evaluates its forms in the environment, giving the last value.
        public static object EvalString(string text, Environment environment)
        {
            // Reading everything first means that a syntax error anywhere leaves every form
            // unevaluated.
            List<object> forms = Reader.Read(text);
            if (debugger != null)
            {
                // This keeps a step mode left over from an earlier evaluation from breaking on the
                // first form.
                debugger.SetMode(DebuggerMode.Go, null, 0);
            }
            object result = null;
            foreach (object form in forms)
            {
                result = Eval(form, environment);
            }
            return result;
        }

        public static object Eval(object form, Environment environment)
        {
            Symbol symbol = form as Symbol;
            if (symbol != null)
            {
                object value;
                if (environment.TryGetValue(symbol, out value))
                {
                    return value;
                }
                // An unbound name falls back to the .NET type with that full name, so
                // System.Text.StringBuilder evaluates to a Type that new can construct.
                Type type = FindType(symbol.Name);
                if (type == null)
                {
                    throw new InvalidOperationException("Unbound symbol: " + symbol.Name);
                }
                return type;
            }
            Cons list = form as Cons;
            if (list == null)
            {
                return form;
            }
            Debugger current = debugger;
            if (current == null)
            {
                return EvalList(list, environment);
            }
            // Enter sits inside the try because it pushes its frame before it may throw on Abort;
            // the finally pops that frame either way.
            try
            {
                current.Enter(list, environment);
                return EvalList(list, environment);
            }
            finally
            {
                current.Leave();
            }
        }

        public static object EvalBody(Cons body, Environment environment)
        {
            object result = null;
            for (; body != null; body = body.Cdr as Cons)
            {
                result = Eval(body.Car, environment);
            }
            return result;
        }

        private static object EvalList(Cons list, Environment environment)
        {
            Symbol symbol = list.Car as Symbol;
            if (symbol != null)
            {
                // Special forms are matched by name before any lookup, so rebinding quote, if,
                // setq, defun or step does not change them.
                switch (symbol.Name)
                {
                    case "quote":
                        return Nth(list, 1);
                    case "if":
                        object test = Eval(Nth(list, 1), environment);
                        // Only nil and false count as false, so 0 and "" take the then branch. A
                        // missing else branch gives Nth's null, which evaluates to nil.
                        return Eval(Nth(list, test == null || false.Equals(test) ? 3 : 2), environment);
                    case "setq":
                        object value = Eval(Nth(list, 2), environment);
                        environment.SetValue((Symbol)Nth(list, 1), value);
                        return value;
                    case "defun":
                        // In (defun name (params) body...), the cddr holds the parameter list
                        // followed by the body. The function keeps the environment the defun ran
                        // in.
                        Cons definition = (Cons)((Cons)list.Cdr).Cdr;
                        environment.SetValue((Symbol)Nth(list, 1), new Function((Symbol)Nth(list, 1), (Cons)definition.Car, (Cons)definition.Cdr, environment));
                        return Nth(list, 1);
                    case "step":
                        if (debugger != null)
                        {
                            // The mode is set before the argument is evaluated, so the argument is
                            // the first form to break.
                            debugger.SetMode(DebuggerMode.StepIn, null, 0);
                        }
                        return Eval(Nth(list, 1), environment);
                }
                int dot = symbol.Name.LastIndexOf('.');
                object unused;
                // A dotted name is a member access only when it is unbound. Example:
                // System.Math.Max splits at the last dot into the prefix System.Math and the
                // member Max. A leading dot gives 0 and falls through.
                if (dot > 0 && !environment.TryGetValue(symbol, out unused))
                {
                    return CallMember(symbol.Name.Substring(0, dot), symbol.Name.Substring(dot + 1), EvalArgs(list, environment), environment);
                }
            }
            // The head is evaluated like any form, so it can be a symbol or an expression that
            // yields a function. The arguments are evaluated after it, from left to right.
            object function = Eval(list.Car, environment);
            object[] args = EvalArgs(list, environment);
            Function lispFunction = function as Function;
            if (lispFunction != null)
            {
                return lispFunction.Apply(args);
            }
            Builtin builtin = function as Builtin;
            if (builtin == null)
            {
                throw new InvalidOperationException("Not a function: " + Print(function));
            }
            return builtin.Apply(args);
        }

        private static object[] EvalArgs(Cons list, Environment environment)
        {
            List<object> args = new List<object>();
            for (list = list.Cdr as Cons; list != null; list = list.Cdr as Cons)
            {
                args.Add(Eval(list.Car, environment));
            }
            return args.ToArray();
        }

        private static object Nth(Cons list, int n)
        {
            // Past the end of the list it gives null: for (if t 1), position 3 gives null.
            for (; n > 0 && list != null; n--)
            {
                list = list.Cdr as Cons;
            }
            return list == null ? null : list.Car;
        }

        // Calls the method, or reads the property or field, of the value bound to prefix, or the static one of the type it names.
        private static object CallMember(string prefix, string member, object[] args, Environment environment)
        {
            object target;
            Type type = ResolvePrefix(prefix, environment, out target);
            if (type == null)
            {
                throw new InvalidOperationException("Unbound symbol: " + prefix);
            }
            // The method, property and field flags together let one name reach whichever of them
            // exists; Static applies when there is no target.
            BindingFlags flags = BindingFlags.InvokeMethod | BindingFlags.GetProperty | BindingFlags.GetField | BindingFlags.Public | BindingFlags.DoNotWrapExceptions;
            return type.InvokeMember(member, flags | (target == null ? BindingFlags.Static : BindingFlags.Instance), null, target, args);
        }

        // The type of the value bound to name, or else the .NET type of that full name, with no target.
        private static Type ResolvePrefix(string name, Environment environment, out object target)
        {
            // A binding to null counts as unbound, so the name is then tried as a type.
            if (environment.TryGetValue(Symbol.FromName(name), out target) && target != null)
            {
                return target.GetType();
            }
            target = null;
            return FindType(name);
        }

        // Finds a type by its full name in the loaded assemblies, else in the assembly named by a prefix of its namespace.
        private static Type FindType(string name)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name);
                if (type != null)
                {
                    return type;
                }
            }
            // Tries shorter and shorter namespace prefixes as assembly names: for A.B.C.D it loads
            // A.B.C, then A.B, then A.
            for (int dot = name.LastIndexOf('.'); dot > 0; dot = name.LastIndexOf('.', dot - 1))
            {
                // A prefix that names no loadable assembly throws an IOException, such as
                // FileNotFoundException, and the loop moves on to the next prefix.
                try
                {
                    Type type = Assembly.Load(name.Substring(0, dot)).GetType(name);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch (IOException)
                {
                }
            }
            return null;
        }

        public static string[] GetMemberNames(string text, Environment environment)
        {
            if (text.Length == 0)
            {
                return null;
            }
            object target;
            Type type = ResolvePrefix(text, environment, out target);
            if (type == null)
            {
                return null;
            }
            List<string> names = new List<string>();
            foreach (MemberInfo member in type.GetMembers(BindingFlags.Public | (target == null ? BindingFlags.Static : BindingFlags.Instance)))
            {
                MethodInfo method = member as MethodInfo;
                // Property accessors, operators and other special-name methods are left out.
                // Properties and fields are kept, while constructors, events and nested types are
                // not. An overloaded name appears once.
                bool callable = method != null ? !method.IsSpecialName : member is PropertyInfo || member is FieldInfo;
                if (callable && !names.Contains(member.Name))
                {
                    names.Add(member.Name);
                }
            }
            return names.ToArray();
        }

        // Prints a value as Lisp text: strings in quotes, characters as #\x, null as nil.
        public static string Print(object value)
        {
            if (value == null)
            {
                return "nil";
            }
            string text = value as string;
            if (text != null)
            {
                // Backslashes are doubled before quotes are escaped, so ReadString reads the
                // output back: a"b prints as "a\"b".
                return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
            if (value is char)
            {
                return "#\\" + value;
            }
            return value.ToString();
        }
    }
}
