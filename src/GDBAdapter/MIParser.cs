/*
 * Parses one line of GDB/MI output into an MIOutput by recursive descent over the tokens from a
 * token source. parserTables wraps a function that builds a fresh Reader for each call, so
 * lookahead never carries over from one call to the next. Reader buffers peeked tokens in ahead.
 * Output picks the record kind from the first token, while Results, Result, ReadValue and Items
 * read the comma-separated name=value parts. Each mismatch throws FormatException, naming what was
 * expected and the token found.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Text.Parsing;
using GDBAdapter.MIAst;

namespace GDBAdapter
{
    /// <summary>
    /// Parser for one line of GDB/MI output, fed by the tokens of MILexer.
    /// </summary>
    public static class MIParser
    {
        /// <summary>
        /// A lexer token, where Tag picks the kind and item holds its text. Apart from CSTRING and
        /// ID, which are made anew for each occurrence, every token is a shared instance.
        /// </summary>
        public sealed class token
        {
            /// <summary>
            /// Tags 0-16 follow the lexer's rule numbers and 17-21 are the keywords. IsWord depends
            /// on the keywords having the highest tags.
            /// </summary>
            public const int tag_PROMPT = 0, tag_TILDA = 1, tag_CARROT = 2, tag_AT = 3, tag_AMPERSAND = 4, tag_STAR = 5,
                tag_PLUS = 6, tag_COMMA = 7, tag_EQUAL = 8, tag_LCURLY = 9, tag_RCURLY = 10, tag_LSQUARE = 11,
                tag_RSQUARE = 12, tag_NL = 13, tag_CSTRING = 14, tag_ID = 15, tag_EOF = 16, tag_DONE = 17,
                tag_RUNNING = 18, tag_CONNECTED = 19, tag_ERROR = 20, tag_EXIT = 21;

            public readonly int Tag;
            /// <summary>The text of a CSTRING, an ID or a keyword.</summary>
            public readonly string item;

            internal token(int tag, string item)
            {
                this.Tag = tag;
                this.item = item;
            }

            public static token NewCSTRING(string item) => new token(tag_CSTRING, item);
            public static token NewID(string item) => new token(tag_ID, item);
            public static token PROMPT { get; } = new token(tag_PROMPT, "(gdb)");
            public static token TILDA { get; } = new token(tag_TILDA, "~");
            public static token CARROT { get; } = new token(tag_CARROT, "^");
            public static token AT { get; } = new token(tag_AT, "@");
            public static token AMPERSAND { get; } = new token(tag_AMPERSAND, "&");
            public static token STAR { get; } = new token(tag_STAR, "*");
            public static token PLUS { get; } = new token(tag_PLUS, "+");
            public static token COMMA { get; } = new token(tag_COMMA, ",");
            public static token EQUAL { get; } = new token(tag_EQUAL, "=");
            public static token LCURLY { get; } = new token(tag_LCURLY, "{");
            public static token RCURLY { get; } = new token(tag_RCURLY, "}");
            public static token LSQUARE { get; } = new token(tag_LSQUARE, "[");
            public static token RSQUARE { get; } = new token(tag_RSQUARE, "]");
            public static token NL { get; } = new token(tag_NL, "\n");
            /// <summary>
            /// EOF's text is empty, so an error at the end of a line reads "found ''".
            /// </summary>
            public static token EOF { get; } = new token(tag_EOF, "");
            public static token DONE { get; } = new token(tag_DONE, "done");
            public static token RUNNING { get; } = new token(tag_RUNNING, "running");
            public static token CONNECTED { get; } = new token(tag_CONNECTED, "connected");
            public static token ERROR { get; } = new token(tag_ERROR, "error");
            public static token EXIT { get; } = new token(tag_EXIT, "exit");

            /// <summary>A word: an ID or a keyword, which can also name a result.</summary>
            internal bool IsWord => Tag == tag_ID || Tag >= tag_DONE;

            public override string ToString() => item;
        }

        /// <summary>
        /// Each call of this function builds a new Reader over the given token source and reads
        /// exactly one line.
        /// </summary>
        private static readonly Tables<token> parserTables = new Tables<token>(next => new Reader(next).Output());

        /// <summary>
        /// Returns the same Tables instance on every call.
        /// </summary>
        public static Tables<token> tables()
        {
            return parserTables;
        }

        /// <summary>
        /// Reads output := PROMPT | ^class[,results] | (*|+|=)class[,results] | (~|@|&amp;)CSTRING,
        /// followed by an optional newline and the end of input.
        /// </summary>
        private sealed class Reader
        {
            private readonly Func<token> next;
            /// <summary>
            /// Tokens read from next but not yet taken, in order; Peek appends to the list and Take
            /// removes from its front.
            /// </summary>
            private readonly List<token> ahead = new List<token>();

            internal Reader(Func<token> next)
            {
                this.next = next;
            }

            private token Peek(int n = 0)
            {
                // Reads until n+1 tokens are buffered, because ReadValue's Peek(1) needs two
                // tokens of lookahead.
                while (ahead.Count <= n)
                    ahead.Add(next());
                return ahead[n];
            }

            private token Take()
            {
                var t = Peek();
                ahead.RemoveAt(0);
                return t;
            }

            private token Expect(Func<token, bool> accepts, string what)
            {
                var t = Take();
                if (!accepts(t))
                    throw new FormatException("expected " + what + " but found '" + t + "'");
                return t;
            }

            internal MIOutput Output()
            {
                var first = Take();
                MIOutput output;
                switch (first.Tag)
                {
                    case token.tag_PROMPT:
                        output = MIOutput.NullRecord;
                        break;
                    case token.tag_CARROT:
                        // Arguments run left to right, so Take reads the class word before Results
                        // reads the fields. For example, ^done,value="1" gives a Done holding the
                        // key value.
                        output = MIOutput.NewResult(ResultClass(Take(), Results()));
                        break;
                    case token.tag_STAR:
                    case token.tag_PLUS:
                    case token.tag_EQUAL:
                        var asyncClass = Expect(t => t.IsWord, "a record class").item;
                        // Results is read before NewAsync chooses, so the fields of an unknown
                        // class are consumed and dropped and the line still reaches its end. For
                        // example, =thread-created,id="1" becomes NullObRecord "thread-created".
                        output = MIOutput.NewOutOfBand(OutOfBandRecord.NewAsync(asyncClass, Results()) ?? OutOfBandRecord.NewNullObRecord(asyncClass));
                        break;
                    case token.tag_TILDA:
                        output = MIOutput.NewOutOfBand(new OutOfBandRecord.ConsoleStreamOutput(CString()));
                        break;
                    case token.tag_AT:
                        output = MIOutput.NewOutOfBand(new OutOfBandRecord.TargetStreamOutput(CString()));
                        break;
                    case token.tag_AMPERSAND:
                        output = MIOutput.NewOutOfBand(new OutOfBandRecord.LogStreamOutput(CString()));
                        break;
                    default:
                        throw new FormatException("not a GDB/MI record: '" + first + "'");
                }
                // A line is accepted with or without its newline. Any other token before the end
                // of input, such as a second record, fails the Expect.
                if (Peek().Tag == token.tag_NL)
                    Take();
                Expect(t => t.Tag == token.tag_EOF, "the end of the line");
                return output;
            }

            private static ResultRecord ResultClass(token resultClass, FSharpMap<string, Value> results)
            {
                switch (resultClass.Tag)
                {
                    case token.tag_DONE: return ResultRecord.NewDone(results);
                    case token.tag_RUNNING: return ResultRecord.Running;
                    case token.tag_CONNECTED: return ResultRecord.Connected;
                    case token.tag_EXIT: return ResultRecord.Exit;
                    // ^error without a msg field gives an Error with empty text.
                    case token.tag_ERROR: return ResultRecord.NewError(results.ContainsKey("msg") ? results["msg"].String : "");
                    // Any class word that is not one of the five keywords arrives here as an ID
                    // token, for example ^stopped.
                    default: throw new FormatException("unknown result class '" + resultClass + "'");
                }
            }

            private string CString()
            {
                return Expect(t => t.Tag == token.tag_CSTRING, "a string").item;
            }

            /// <summary>(,result)* after a record's class.</summary>
            private FSharpMap<string, Value> Results()
            {
                var results = new List<Tuple<string, Value>>();
                while (Peek().Tag == token.tag_COMMA)
                {
                    Take();
                    results.Add(Result());
                }
                // MapModule.OfSeq keeps the last value for a repeated name, so ^done,a="1",a="2"
                // keeps only "2", and the keys come back sorted rather than in the line's order.
                return MapModule.OfSeq(results);
            }

            private Tuple<string, Value> Result()
            {
                // Keywords count as names, so a field called done or error is read like any other.
                var name = Expect(t => t.IsWord, "a name").item;
                Expect(t => t.Tag == token.tag_EQUAL, "'='");
                return Tuple.Create(name, ReadValue());
            }

            private Value ReadValue()
            {
                var t = Take();
                switch (t.Tag)
                {
                    case token.tag_CSTRING:
                        return Value.NewConst(t.item);
                    case token.tag_LCURLY:
                        // A tuple also becomes a map and loses repeated keys and order, while a
                        // list of results keeps both.
                        return Value.NewTuple(MapModule.OfSeq(Items(token.tag_RCURLY, Result)));
                    case token.tag_LSQUARE:
                        // A list holds results when it starts with name=, values otherwise.
                        if (Peek().IsWord && Peek(1).Tag == token.tag_EQUAL)
                            return Value.NewResultList(ListModule.OfSeq(Items(token.tag_RSQUARE, Result)));
                        // Both an empty [] and a list whose first item is a value, such as
                        // ["a","b"], come here.
                        return Value.NewValueList(ListModule.OfSeq(Items(token.tag_RSQUARE, ReadValue)));
                    default:
                        throw new FormatException("expected a value but found '" + t + "'");
                }
            }

            /// <summary>Comma-separated items up to the closing token, which is consumed.</summary>
            private List<T> Items<T>(int closing, Func<T> item)
            {
                var items = new List<T>();
                // A closing token right away gives an empty list. Otherwise each comma must be
                // followed by another item, so a trailing comma such as ["a",] throws in
                // ReadValue.
                if (Peek().Tag != closing)
                {
                    items.Add(item());
                    while (Peek().Tag == token.tag_COMMA)
                    {
                        Take();
                        items.Add(item());
                    }
                }
                // The closing token is consumed here, and a missing one is reported as '}' or ']'.
                Expect(t => t.Tag == closing, "'" + (closing == token.tag_RCURLY ? "}" : "]") + "'");
                return items;
            }
        }
    }
}
