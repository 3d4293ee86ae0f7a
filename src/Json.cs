/*
 * Turns JSON text into plain .NET values with a small recursive-descent reader. Parse makes a
 * Reader over the text, asks it for one value, skips trailing whitespace and rejects anything left
 * over. Value looks at the next non-space character and hands off to Object, Array, String or
 * Number, and these call Value again for nested members. All of them advance the one shared
 * position I. Str, Num and Bool then read typed fields out of a parsed object, falling back to a
 * default when the key is missing or holds another type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace OtcLauncher
{
    /// <summary>
    /// Reads the JSON the update and news servers answer with: objects become
    /// Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, whole numbers long, other
    /// numbers double. Any text that is not one JSON value throws FormatException.
    /// </summary>
    internal static class Json
    {
        public static object Parse(string text)
        {
            // Null text is read as empty, so it fails like "" with a FormatException (a value
            // expected) rather than a null reference.
            var r = new Reader { S = text ?? "" };
            object v = r.Value();
            r.Space();
            // Without this check "{\"a\": 1} x" would parse as the object and silently drop the "
            // x".
            if (r.I < r.S.Length) throw r.Error("the end of the text");
            return v;
        }

        public static string Str(Dictionary<string, object> d, string key, string def)
        {
            object v;
            // A key holding JSON null, a number or any other non-string gives def as well.
            return d.TryGetValue(key, out v) && v is string ? (string)v : def;
        }

        public static long Num(Dictionary<string, object> d, string key, long def)
        {
            object v;
            if (!d.TryGetValue(key, out v)) return def;
            if (v is long) return (long)v;
            // The cast cuts fractional numbers toward zero: 2.9 gives 2, and -2.9 gives -2.
            if (v is double) return (long)(double)v;
            return def;
        }

        public static bool Bool(Dictionary<string, object> d, string key, bool def)
        {
            object v;
            // Only a real JSON true or false counts; the string "true" gives def.
            return d.TryGetValue(key, out v) && v is bool ? (bool)v : def;
        }

        class Reader
        {
            public string S;
            public int I;

            public FormatException Error(string expected)
            {
                return new FormatException("Not JSON: expected " + expected + " at character " + I + ".");
            }

            public void Space()
            {
                while (I < S.Length && (S[I] == ' ' || S[I] == '\t' || S[I] == '\n' || S[I] == '\r')) I++;
            }

            char Peek()
            {
                Space();
                // Running out of text while a token is still needed ends here, so an unclosed
                // "{\"a\": 1" fails with a FormatException.
                if (I >= S.Length) throw Error("a value");
                return S[I];
            }

            void Expect(char c)
            {
                if (Peek() != c) throw Error("'" + c + "'");
                I++;
            }

            bool Word(string w)
            {
                // CompareOrdinal compares only what is left of S, so a cut-off "tru" at the end is
                // simply no match; it falls through to Number, which throws.
                if (string.CompareOrdinal(S, I, w, 0, w.Length) != 0) return false;
                I += w.Length;
                return true;
            }

            public object Value()
            {
                char c = Peek();
                if (c == '{') return Object();
                if (c == '[') return Array();
                if (c == '"') return String();
                // Peek has already skipped whitespace, so Word starts at the literal's first
                // letter.
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                // Anything not matched above goes to Number; text such as "<html>" or "'a'" has no
                // digit there and throws.
                return Number();
            }

            Dictionary<string, object> Object()
            {
                var d = new Dictionary<string, object>();
                Expect('{');
                // Only here may '}' follow '{' directly; in the loop '}' is accepted only after a
                // value, so a trailing comma fails when Value meets the brace.
                if (Peek() == '}') { I++; return d; }
                while (true)
                {
                    if (Peek() != '"') throw Error("a key");
                    string key = String();
                    Expect(':');
                    // A repeated key keeps its last value, because the indexer overwrites.
                    d[key] = Value();
                    if (Peek() == '}') { I++; return d; }
                    Expect(',');
                }
            }

            List<object> Array()
            {
                var list = new List<object>();
                Expect('[');
                // "[1,]" fails because after the comma Value meets ']' and Number finds no digit.
                if (Peek() == ']') { I++; return list; }
                while (true)
                {
                    list.Add(Value());
                    if (Peek() == ']') { I++; return list; }
                    Expect(',');
                }
            }

            string String()
            {
                var b = new StringBuilder();
                // Skips the opening quote; callers reach here only after Peek saw '"'.
                I++;
                while (true)
                {
                    if (I >= S.Length) throw Error("'\"'");
                    char c = S[I++];
                    if (c == '"') return b.ToString();
                    // Raw characters below space, such as a literal newline, must be escaped in
                    // JSON, so they are refused.
                    if (c < ' ') throw Error("an escaped control character");
                    if (c != '\\') { b.Append(c); continue; }
                    if (I >= S.Length) throw Error("an escape");
                    c = S[I++];
                    switch (c)
                    {
                        case '"': case '\\': case '/': b.Append(c); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'n': b.Append('\n'); break;
                        case 'r': b.Append('\r'); break;
                        case 't': b.Append('\t'); break;
                        case 'u':
                            int code;
                            if (I + 4 > S.Length || !int.TryParse(S.Substring(I, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                                throw Error("four hex digits");
                            b.Append((char)code);
                            I += 4;
                            break;
                        // Steps back so that the reported position is the unknown escape letter,
                        // as with "\q".
                        default: I--; throw Error("an escape");
                    }
                }
            }

            object Number()
            {
                int start = I;
                // whole stays true only for digits with an optional minus; a fraction or an
                // exponent makes the value a double, so 3e2 gives 300.0, not 300L.
                bool whole = true;
                if (I < S.Length && S[I] == '-') I++;
                Digits();
                if (I < S.Length && S[I] == '.') { I++; Digits(); whole = false; }
                if (I < S.Length && (S[I] == 'e' || S[I] == 'E'))
                {
                    I++;
                    if (I < S.Length && (S[I] == '+' || S[I] == '-')) I++;
                    Digits();
                    whole = false;
                }
                string n = S.Substring(start, I - start);
                long l;
                // A whole number too large for long, such as 99999999999999999999, fails TryParse
                // and comes back as a double instead.
                if (whole && long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
                return double.Parse(n, NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            void Digits()
            {
                int start = I;
                while (I < S.Length && S[I] >= '0' && S[I] <= '9') I++;
                // Requiring at least one digit rejects a lone "-" and forms such as ".5" or "1.".
                if (I == start) throw Error("a digit");
            }
        }
    }
}
