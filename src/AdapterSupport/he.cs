using System.IO;
using Microsoft.FSharp.Core;
using GDBAdapter;

namespace AdapterSupport
{
    /// <summary>
    /// The trace log: bow is the Logger on GDBAdapter.log in the temporary folder, which writes
    /// only when that file exists; box writes each string it gets into it as one line.
    /// </summary>
    internal static class he
    {
        internal static readonly string LogFile = Path.Combine(Path.GetTempPath(), "GDBAdapter.log");

        internal static Logger bow { get; } = new Logger(LogFile);

        internal static FSharpFunc<string, Unit> box { get; } = new TraceLine();

        internal class TraceLine : FSharpFunc<string, Unit>
        {
            public override Unit Invoke(string line)
            {
                // Printfn needs the file; it writes under its own lock, so lines from the reader
                // thread and from commands stay whole.
                if (bow.textwriter != null)
                {
                    bow.Printfn(new PrintfFormat<FSharpFunc<string, Unit>, TextWriter, Unit, Unit>("%s")).Invoke(line);
                }
                return null;
            }
        }
    }
}
