using System;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Text.Lexing;
using GDBAdapter;

namespace AdapterSupport
{
    /// <summary>
    /// The values of the GDB/MI lexer: its keywords and its automaton. The rules are numbered as
    /// the cases of GDBAdapter.MILexer._fslex_token: 0 the prompt "(gdb)" with its trailing
    /// blanks, 1-12 the characters ~ ^ @ &amp; * + , = { } [ ], 13 a newline, 14 a C string, 15 a
    /// word of letters, digits, '-' and '_', 16 the end of input.
    /// </summary>
    public static class MILexerTables
    {
        public static FSharpList<Tuple<string, MIParser.token>> Ids { get; } = ListModule.OfArray(new[]
        {
            Tuple.Create("done", MIParser.token.DONE),
            Tuple.Create("running", MIParser.token.RUNNING),
            Tuple.Create("connected", MIParser.token.CONNECTED),
            Tuple.Create("error", MIParser.token.ERROR),
            Tuple.Create("exit", MIParser.token.EXIT),
        });

        public static FSharpMap<string, MIParser.token> IdsMap { get; } = MapModule.OfList(Ids);

        public static ushort[][] Trans { get; }
        public static ushort[] Actions { get; }
        public static UnicodeTables FslexTables { get; }

        static MILexerTables()
        {
            const ushort none = UnicodeTables.Sentinel;
            const int states = 25;
            Trans = Enumerable.Range(0, states).Select(_ => Enumerable.Repeat(none, UnicodeTables.EndOfInput + 1).ToArray()).ToArray();
            Actions = Enumerable.Repeat(none, states).ToArray();

            // 0 start; 1-5 "(gdb)", then blanks
            string prompt = "(gdb)";
            for (int i = 0; i < prompt.Length; i++)
                Trans[i][prompt[i]] = (ushort)(i + 1);
            Trans[5][' '] = 5;
            Actions[5] = 0;
            // 6-17 one character each, rules 1-12
            string single = "~^@&*+,={}[]";
            for (int i = 0; i < single.Length; i++)
            {
                Trans[0][single[i]] = (ushort)(6 + i);
                Actions[6 + i] = (ushort)(1 + i);
            }
            // 18 newline, also after a carriage return (19)
            Trans[0]['\n'] = 18;
            Trans[0]['\r'] = 19;
            Trans[19]['\n'] = 18;
            Actions[18] = 13;
            // 20 inside a string, 21 after a backslash in it, 22 its closing quote
            Trans[0]['"'] = 20;
            for (int c = 0; c < UnicodeTables.EndOfInput; c++)
            {
                Trans[20][c] = 20;
                Trans[21][c] = 20;
            }
            Trans[20]['\\'] = 21;
            Trans[20]['"'] = 22;
            Actions[22] = 14;
            // 23 a word
            foreach (char c in "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_")
            {
                Trans[0][c] = 23;
                Trans[23][c] = 23;
            }
            Actions[23] = 15;
            // 24 the end of input
            Trans[0][UnicodeTables.EndOfInput] = 24;
            Actions[24] = 16;
            FslexTables = new UnicodeTables(Trans, Actions);
        }
    }
}
