using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Text.Lexing;

namespace GDBAdapter
{
    /// <summary>
    /// Lexer for GDB/MI output
    /// </summary>
    public static class MILexer
    {
        public static FSharpList<Tuple<string, MIParser.token>> ids
        {
            get { return AdapterSupport.MILexerTables.Ids; }
        }

        public static FSharpMap<string, MIParser.token> idsMap
        {
            get { return AdapterSupport.MILexerTables.IdsMap; }
        }

        /// <summary>
        /// Keywords in the id table map to their own tokens; any other word becomes a generic ID
        /// token.
        /// </summary>
        public static MIParser.token ident(string tokenText)
        {
            if (idsMap.ContainsKey(tokenText))
            {
                return MapModule.Find<string, MIParser.token>(tokenText, idsMap);
            }
            return MIParser.token.NewID(tokenText);
        }

        public static string lexeme(LexBuffer<char> lexbuf)
        {
            return new string(lexbuf.Lexeme);
        }

        public static ushort[][] trans
        {
            get { return AdapterSupport.MILexerTables.Trans; }
        }

        public static ushort[] actions
        {
            get { return AdapterSupport.MILexerTables.Actions; }
        }

        public static UnicodeTables _fslex_tables
        {
            get { return AdapterSupport.MILexerTables.FslexTables; }
        }

        public static MIParser.token token(LexBuffer<char> lexbuf)
        {
            return _fslex_token(0, lexbuf);
        }

        /// <summary>
        /// Each case number is the index of a rule in the lexer tables, so the cases must follow
        /// the rule order in those tables.
        /// </summary>
        public static MIParser.token _fslex_token(int _fslex_state, LexBuffer<char> lexbuf)
        {
            switch (_fslex_tables.Interpret(_fslex_state, lexbuf))
            {
                case 0:
                    return MIParser.token.PROMPT;
                case 1:
                    return MIParser.token.TILDA;
                case 2:
                    return MIParser.token.CARROT;
                case 3:
                    return MIParser.token.AT;
                case 4:
                    return MIParser.token.AMPERSAND;
                case 5:
                    return MIParser.token.STAR;
                case 6:
                    return MIParser.token.PLUS;
                case 7:
                    return MIParser.token.COMMA;
                case 8:
                    return MIParser.token.EQUAL;
                case 9:
                    return MIParser.token.LCURLY;
                case 10:
                    return MIParser.token.RCURLY;
                case 11:
                    return MIParser.token.LSQUARE;
                case 12:
                    return MIParser.token.RSQUARE;
                case 13:
                    return MIParser.token.NL;
                case 14:
                    // Only the opening and the closing quote of the lexeme are dropped.
                    string text = lexeme(lexbuf);
                    return MIParser.token.NewCSTRING(text.Substring(1, text.Length - 2));
                case 15:
                    return ident(lexeme(lexbuf));
                case 16:
                    return MIParser.token.EOF;
                default:
                    // An unknown action index means the tables and this switch do not match.
                    throw new Exception("token");
            }
        }
    }
}
