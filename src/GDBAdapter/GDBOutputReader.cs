/*
 * Reads a GDB process's standard output on a background worker and feeds two queues, one of result
 * records and one of out-of-band records; the debugger side takes from each with a timeout.
 * WaitForPrompt consumes the startup text up to the first prompt, and then Start hands the stream
 * to the worker. Cancel, or the end of the worker, sets the completed flag, after which both
 * getters return null at once.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using Microsoft.FSharp.Core;
using GDBAdapter.MIAst;
using AdapterSupport;

namespace GDBAdapter
{
    public class GDBOutputReader {
        internal Process gdbProcess;
        internal BackgroundWorker worker;
        internal MsgQ<ResultRecord> resultQ;
        internal MsgQ<OutOfBandRecord> obQ;
        /// <summary>
        /// Set by Cancel or when the worker finishes; once it is true, the getters stop waiting on
        /// the queues.
        /// </summary>
        internal Boolean completed;
        /// <summary>Replies still owed to commands that timed out, dropped as they come.</summary>
        internal int lateResults;

        public GDBOutputReader(Process gdbProcess) {
            this.gdbProcess = gdbProcess;
            // Cancellation must be enabled here, because BackgroundWorker.CancelAsync throws
            // InvalidOperationException otherwise.
            this.worker = new BackgroundWorker()
            {
                WorkerSupportsCancellation = true
            };

            this.resultQ = new MsgQ<ResultRecord>();
            this.obQ = new MsgQ<OutOfBandRecord>();
            this.completed = false;

            var readerLoop = new EventBindings.OutputReaderLoop { @this = this };
            worker.DoWork += (sender, e) => readerLoop.Invoke(e);

            var completedFlagSetter = new EventBindings.CompletedFlagSetter { @this = this };
            worker.RunWorkerCompleted += (sender, e) => completedFlagSetter.Invoke(e);
        }

        /// <summary>
        /// Reads GDB's output up to its first prompt, line by line into the trace log, before the
        /// worker reads the rest.
        /// </summary>
        public void WaitForPrompt()
        {
            string line;
            do
            {
                line = this.gdbProcess.StandardOutput.ReadLine();
                // A null line at the end of the stream is also passed to the trace, and it ends
                // the loop.
                Log.GDBTrace.Invoke(line);
            } while (line != null && !line.StartsWith("(gdb)"));
        }

        public void Start()
        {
            this.worker.RunWorkerAsync();
        }

        public void Cancel() {
            this.completed = true;
            this.worker.CancelAsync();
        }

        public FSharpOption<ResultRecord> GetNextResultRecord(int timeout)
        {
            if (this.completed)
                return null;

            return this.resultQ.Get(timeout);
        }

        public FSharpOption<OutOfBandRecord> GetNextOBRecord(int timeout)
        {
            if (this.completed)
                return null;

            return this.obQ.Get(timeout);
        }

        public void ClearResultQ()
        {
            this.resultQ.Clear();
        }
    }
}
