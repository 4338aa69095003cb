/*
 * Connects F# printf-style debug logging to the shared trace logger held by
 * AdapterSupport.TraceLog. Debug<T> hands out a formatter. Each time the formatter is applied to a
 * format string, it checks whether the logger has a text writer and then prints through it or
 * passes the arguments to NullPrint. GDBTrace exposes the trace function directly.
 */
namespace GDBAdapter
{
    [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Module)]
    public static class Log
    {
        /// <summary>
        /// Returns a new stateless formatter on each call, so callers keep no logging state between
        /// calls.
        /// </summary>
        public static Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.Unit>, System.IO.TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.Unit>>
            Debug<T>() => new Log.DebugFormatter<T>();

        [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Value)]
        internal static Logger gdbOutputLogger => AdapterSupport.TraceLog.Logger;

        [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Value)]
        public static Microsoft.FSharp.Core.FSharpFunc<string, Microsoft.FSharp.Core.Unit> GDBTrace => AdapterSupport.TraceLog.Trace;

        [global::System.Serializable]
        internal class DebugFormatter<T> : Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.Unit>, System.IO.TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.Unit>>
        {
            internal DebugFormatter()
            {
            }

            /// <summary>
            /// Formats one line into the trace log; with no log file the line goes nowhere.
            /// </summary>
            public override Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.Unit> Invoke(Microsoft.FSharp.Core.PrintfFormat<Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.Unit>, System.IO.TextWriter, Microsoft.FSharp.Core.Unit, Microsoft.FSharp.Core.Unit> format)
            {
                // Reading the logger once makes the writer check and the chosen print path use the
                // same instance.
                Logger logger = gdbOutputLogger;
                if (logger.textwriter != null)
                    return logger.Printfn(format);
                // The converter returns null because F# represents its unit value as null.
                return Microsoft.FSharp.Core.FSharpFunc<T, Microsoft.FSharp.Core.Unit>.FromConverter(x => { logger.NullPrint(format, x); return null; });
            }
        }
    }
}
