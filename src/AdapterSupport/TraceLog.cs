using System.IO;
using Microsoft.FSharp.Core;
using GDBAdapter;

namespace AdapterSupport
{
    /// <summary>
    /// The trace log: Logger writes to GDBAdapter.log in the temporary folder, only when that file
    /// exists; Trace writes each string it gets into it as one line.
    /// </summary>
    internal static class TraceLog
    {
        internal static readonly string LogFile = Path.Combine(Path.GetTempPath(), "GDBAdapter.log");

        internal static Logger Logger { get; } = new Logger(LogFile);

        internal static FSharpFunc<string, Unit> Trace { get; } = new TraceLine();

        internal class TraceLine : FSharpFunc<string, Unit>
        {
            public override Unit Invoke(string line)
            {
                // Printfn needs the file; it writes under its own lock, so lines from the reader
                // thread and from commands stay whole.
                if (Logger.textwriter != null)
                {
                    Logger.Printfn(new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit>("%s")).Invoke(line);
                }
                return null;
            }
        }
    }
}
