/*
 * Splits a string at its first '=' into a key and a value, as an F# function object that callers
 * can pass wherever a string-to-pair function is expected.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;
namespace AdapterSupport
{
    internal static class KeyValueParsing
    {
        
        [global::System.Serializable]
        internal class KeyValueSplitter : FSharpFunc<string, Tuple<string, string>>
        {
            
            internal KeyValueSplitter()
            {
            }
            
            public override Tuple<string, string> Invoke(string x)
            {
                int separatorIndex;
                separatorIndex = x.IndexOf('=');
                // Only a separator after the first character counts, so both a missing '=' (-1)
                // and a leading '=' (0) fall to the else branch; for example "a=b=c" gives ("a",
                // "b=c").
                if ((separatorIndex > 0))
                {
                    return new Tuple<string, string>(x.Substring(0, separatorIndex), x.Substring((separatorIndex + 1)));
                }
                else
                {
                    // Input without a usable key gives this fixed pair instead of throwing.
                    return new Tuple<string, string>("dummy", "dummy");
                }
            }
        }
    }
}
