/*
 * A chain of binding frames linked to their parents. Lookups walk outward from the innermost
 * frame. The Symbol indexer's setter binds in the current frame only, while SetValue updates the
 * nearest existing binding. MakeEnvironment builds a root frame holding the operators and the
 * *pprint-dispatch* table, which maps Cons to PrettyPrinter.PprintList.
 */
using System;
using System.Collections.Generic;

namespace Yarr
{
    public class Environment
    {
        private Environment parent;
        private Dictionary<Symbol, object> bindings = new Dictionary<Symbol, object>();

        public Environment(Environment parent)
        {
            this.parent = parent;
        }

        public object this[Symbol symbol]
        {
            get { return GetValue(symbol); }
            // Binding here shadows any outer binding of the same symbol; this is how function
            // parameters get local values.
            set { bindings[symbol] = value; }
        }

        public object this[string name]
        {
            get { return GetValue(Symbol.FromName(name)); }
        }

        public static Environment MakeEnvironment()
        {
            Environment environment = new Environment(null);
            // Each operator is bound under its own name, so evaluating (+ 1 2) looks up the symbol
            // + and gets a Builtin.
            foreach (string name in new string[] { "+", "-", "*", "/", "<", ">", "<=", ">=", "=", "new" })
            {
                environment[Symbol.FromName(name)] = new Builtin(name);
            }
            Dictionary<Type, PrintMacro> pprintDispatch = new Dictionary<Type, PrintMacro>();
            pprintDispatch[typeof(Cons)] = new PrintMacro(PrettyPrinter.PprintList);
            environment[Symbol.FromName("*pprint-dispatch*")] = pprintDispatch;
            return environment;
        }

        public object GetValue(Symbol symbol)
        {
            object value;
            TryGetValue(symbol, out value);
            // An unbound symbol and a symbol bound to null both give null; TryGetValue tells the
            // two apart.
            return value;
        }

        public bool TryGetValue(Symbol symbol, out object value)
        {
            for (Environment environment = this; environment != null; environment = environment.parent)
            {
                if (environment.bindings.TryGetValue(symbol, out value))
                {
                    return true;
                }
            }
            value = null;
            return false;
        }

        // Assigns where the symbol is bound, else at the top level.
        public void SetValue(Symbol symbol, object value)
        {
            Environment environment = this;
            while (!environment.bindings.ContainsKey(symbol) && environment.parent != null)
            {
                environment = environment.parent;
            }
            environment.bindings[symbol] = value;
        }
    }
}
