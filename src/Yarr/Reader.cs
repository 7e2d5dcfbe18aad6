/*
 * Turns source text into forms. Read skips blanks and reads one form at a time, returning them all
 * in order. ReadForm dispatches on the first character to lists, quote, strings and characters.
 * Anything else is a token ending at white space, a paren, a double quote or a semicolon; it is
 * read as an int, then a double, and otherwise becomes an interned symbol. Malformed input raises
 * FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Yarr
{
    public class Reader
    {
        private string text;
        private int position;

        private Reader(string text)
        {
            this.text = text;
        }

        public static List<object> Read(string text)
        {
            Reader reader = new Reader(text);
            List<object> forms = new List<object>();
            while (reader.SkipBlanks())
            {
                forms.Add(reader.ReadForm());
            }
            return forms;
        }

        // Skips white space and comments; false at the end of the text.
        private bool SkipBlanks()
        {
            while (position < text.Length)
            {
                if (char.IsWhiteSpace(text[position]))
                {
                    position++;
                }
                else if (text[position] == ';')
                {
                    int end = text.IndexOf('\n', position);
                    // The newline itself is left for the white-space branch to skip; a comment on
                    // the last line runs to the end of the text.
                    position = end < 0 ? text.Length : end;
                }
                else if (string.CompareOrdinal(text, position, "#|", 0, 2) == 0)
                {
                    int end = text.IndexOf("|#", position + 2, StringComparison.Ordinal);
                    // An unterminated #| comment takes up the rest of the text.
                    position = end < 0 ? text.Length : end + 2;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        private object ReadForm()
        {
            char c = text[position++];
            switch (c)
            {
                case '(':
                    List<object> items = new List<object>();
                    // When SkipBlanks returns false the text has run out and position equals its
                    // length, which the next test reports as a missing ).
                    while (SkipBlanks() && text[position] != ')')
                    {
                        items.Add(ReadForm());
                    }
                    if (position++ == text.Length)
                    {
                        throw new FormatException("Unbalanced parens: missing )");
                    }
                    // The list is built from the last item back; () gives null, the same value as
                    // nil.
                    Cons list = null;
                    for (int i = items.Count - 1; i >= 0; i--)
                    {
                        list = new Cons(items[i], list);
                    }
                    return list;
                case ')':
                    throw new FormatException("Unbalanced parens: unexpected )");
                case '\'':
                    if (!SkipBlanks())
                    {
                        throw new FormatException("Nothing to quote");
                    }
                    // 'x reads as (quote x).
                    return new Cons(Symbol.FromName("quote"), new Cons(ReadForm(), null));
                case '"':
                    return ReadString();
            }
            // #\a reads as the character a; the one character after the backslash is taken as it
            // is.
            if (c == '#' && position + 1 < text.Length && text[position] == '\\')
            {
                position += 2;
                return text[position - 1];
            }
            int start = position - 1;
            while (position < text.Length && !char.IsWhiteSpace(text[position]) && "()\";".IndexOf(text[position]) < 0)
            {
                position++;
            }
            string token = text.Substring(start, position - start);
            int integer;
            double number;
            // int is tried first, so 42 reads as an int and 4.5 as a double. 1e3 fails as an
            // integer and becomes the double 1000. + and - parse as neither number and stay
            // symbols.
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out integer))
            {
                return integer;
            }
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            return Symbol.FromName(token);
        }

        private string ReadString()
        {
            StringBuilder builder = new StringBuilder();
            while (position < text.Length && text[position] != '"')
            {
                // A backslash makes the next character literal, so "a\"b" reads as a"b; no other
                // escape sequences exist.
                if (text[position] == '\\' && position + 1 < text.Length)
                {
                    position++;
                }
                builder.Append(text[position++]);
            }
            if (position++ == text.Length)
            {
                throw new FormatException("Unterminated string");
            }
            return builder.ToString();
        }
    }
}
