/*
 * Writes F# printf output to a log file, but only when that file already exists at construction;
 * the file is then truncated and kept open with auto-flush. Print and Printfn return printf
 * functions bound to that writer, and each call locks the Logger, so lines from different threads
 * do not interleave.
 */
using System;
using System.IO;
using Microsoft.FSharp.Core;

namespace GDBAdapter {
    public class Logger
    {
        internal FSharpOption<StreamWriter> textwriter;

        public Logger(String logFile)
        {
            try
            {

                // An absent file, or any failure opening it, leaves textwriter as None; Print and
                // Printfn need it to be Some.
                if (File.Exists(logFile))
                {
                    // FileShare.ReadWrite lets other processes open the log while it is being
                    // written.
                    FileStream filestream = new FileStream(logFile, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite);
                    StreamWriter streamwriter = new StreamWriter(filestream)
                    {
                        AutoFlush = true
                    };
                    textwriter = FSharpOption<StreamWriter>.Some(streamwriter);
                }
                else
                {
                    textwriter = null;

                }
            }
            catch (Exception e)
            {
                textwriter = null;
            }
        }

        public void NullPrint<TFormat, TRest>(TFormat fmt, TRest rest)
        {
        }

        public FSharpFunc<TFormat, Unit> Printfn<TFormat>(PrintfFormat<FSharpFunc<TFormat, Unit>, TextWriter, Unit, Unit> fmt)
        {

            // Locks on the Logger instance so that concurrent callers build their formatters, and
            // write their lines, one at a time.
            lock (this)
            {
                var print = ExtraTopLevelOperators.PrintFormatLineToTextWriter(textwriter.Value, fmt);
                return FSharpFunc<TFormat, Unit>.FromConverter(x => { lock (this) { return print.Invoke(x); } });
            }
        }

        public FSharpFunc<TFormat, Unit> Print<TFormat>(PrintfFormat<FSharpFunc<TFormat, Unit>, TextWriter, Unit, Unit> fmt)
        {

            lock (this)
            {
                var print = ExtraTopLevelOperators.PrintFormatToTextWriter(textwriter.Value, fmt);
                return FSharpFunc<TFormat, Unit>.FromConverter(x => { lock (this) { return print.Invoke(x); } });
            }
        }
    }
}
