// Stand-in for the F# PowerPack parsing runtime (Microsoft.FSharp.Text.Parsing), which no package
// registry serves: only the members this library calls, written from its callers. The tables
// here are the grammar itself, a function that pulls its tokens one at a time.
using System;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Text.Lexing;

namespace Microsoft.FSharp.Text.Parsing
{
    public sealed class Tables<tok>
    {
        private readonly Func<Func<tok>, object> grammar;

        public Tables(Func<Func<tok>, object> grammar)
        {
            this.grammar = grammar;
        }

        /// <summary>Parses the input of lexbuf, read token by token through lexer.</summary>
        public object Interpret<TChar>(FSharpFunc<LexBuffer<TChar>, tok> lexer, LexBuffer<TChar> lexbuf, int startState)
        {
            return grammar(() => lexer.Invoke(lexbuf));
        }
    }
}
