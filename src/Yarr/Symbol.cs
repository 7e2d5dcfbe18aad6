/*
 * Interns symbols so that each name maps to a single instance. Environments key on Symbol with
 * default reference equality, which interning turns into equality by name. The lock serializes
 * creation across threads.
 */
using System.Collections.Generic;

namespace Yarr
{
    public sealed class Symbol
    {
        private static Dictionary<string, Symbol> symbols = new Dictionary<string, Symbol>();

        private string name;

        private Symbol(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }

        public static Symbol FromName(string name)
        {
            lock (symbols)
            {
                Symbol symbol;
                // The default string comparer is case-sensitive, so Foo and foo are distinct
                // symbols.
                if (!symbols.TryGetValue(name, out symbol))
                {
                    symbol = new Symbol(name);
                    symbols[name] = symbol;
                }
                return symbol;
            }
        }

        public override string ToString()
        {
            return name;
        }
    }
}
