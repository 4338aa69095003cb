// Stand-in for the F# PowerPack lexing runtime (Microsoft.FSharp.Text.Lexing), which no package
// registry serves: only the members this library calls, written from its callers.
using System;

namespace Microsoft.FSharp.Text.Lexing
{
    /// <summary>A place in the input: the offset of a character and of the start of its line.</summary>
    public sealed class Position
    {
        public readonly int pos_cnum;
        public readonly int pos_bol;

        public Position(int pos_cnum, int pos_bol)
        {
            this.pos_cnum = pos_cnum;
            this.pos_bol = pos_bol;
        }
    }

    /// <summary>The input of a lexer and the span of the last token matched in it.</summary>
    public sealed class LexBuffer<T>
    {
        internal readonly T[] buffer;
        internal int start;
        internal int end;

        internal LexBuffer(T[] buffer)
        {
            this.buffer = buffer;
        }

        public static LexBuffer<char> FromString(string s)
        {
            return new LexBuffer<char>(s.ToCharArray());
        }

        public T[] Lexeme
        {
            get
            {
                var lexeme = new T[end - start];
                Array.Copy(buffer, start, lexeme, 0, lexeme.Length);
                return lexeme;
            }
        }

        public Position EndPos
        {
            get { return new Position(end, 0); }
        }
    }

    /// <summary>
    /// A lexer's automaton. trans[state] holds the next state for each ASCII character (0..127),
    /// then for any other character (128) and for the end of input (129); actions[state] is the
    /// rule that the state accepts. Sentinel marks no transition and no rule.
    /// </summary>
    public sealed class UnicodeTables
    {
        public const ushort Sentinel = 0xFFFF;
        public const int OtherChar = 128;
        public const int EndOfInput = 129;

        private readonly ushort[][] trans;
        private readonly ushort[] actions;

        public UnicodeTables(ushort[][] trans, ushort[] actions)
        {
            this.trans = trans;
            this.actions = actions;
        }

        /// <summary>
        /// Runs the automaton from the end of the last token, takes the longest match, and returns
        /// the rule of the state where it ended. Input that no rule matches throws.
        /// </summary>
        public int Interpret(int state, LexBuffer<char> lexbuf)
        {
            lexbuf.start = lexbuf.end;
            int pos = lexbuf.start, rule = Sentinel, ruleEnd = pos;
            while (state != Sentinel)
            {
                if (actions[state] != Sentinel)
                {
                    rule = actions[state];
                    ruleEnd = pos;
                }
                if (pos > lexbuf.buffer.Length)
                    break;
                int column = pos == lexbuf.buffer.Length ? EndOfInput : Math.Min((int)lexbuf.buffer[pos], OtherChar);
                state = trans[state][column];
                pos++;
            }
            if (rule == Sentinel)
            {
                lexbuf.end = Math.Min(pos, lexbuf.buffer.Length);
                throw new FormatException("unrecognized input at " + lexbuf.start);
            }
            lexbuf.end = Math.Min(ruleEnd, lexbuf.buffer.Length);
            return rule;
        }
    }
}
