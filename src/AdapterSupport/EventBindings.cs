using System;
using System.ComponentModel;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Text.Lexing;
using GDBAdapter;
using GDBAdapter.MIAst;

namespace AdapterSupport
{
    internal static class EventBindings
    {
        /// <summary>
        /// Returns None at once when the queue is empty, rather than blocking.
        /// </summary>
        internal static FSharpOption<T> TryDequeue<T>(MsgQ<T> x, Unit unit)
        {
            if (x.Messages.Count > 0)
            {
                return FSharpOption<T>.Some(x.Messages.Dequeue());
            }
            return null;
        }

        internal static void DrainQueue<T>(MsgQ<T> x, Unit unit)
        {
            // Empties the queue by taking one item at a time until none remain.
            while (x.Messages.Count > 0)
            {
                x.Get(1);
            }
        }

        internal class DoWorkAdder : FSharpFunc<DoWorkEventHandler, Unit>
        {
            public BackgroundWorker eventTarget;

            internal DoWorkAdder(BackgroundWorker eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(DoWorkEventHandler eventDelegate)
            {
                eventTarget.DoWork += eventDelegate;
                return null;
            }
        }

        internal class DoWorkRemover : FSharpFunc<DoWorkEventHandler, Unit>
        {
            public BackgroundWorker eventTarget;

            internal DoWorkRemover(BackgroundWorker eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(DoWorkEventHandler eventDelegate)
            {
                eventTarget.DoWork -= eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Adapts a curried F# callback to the DoWorkEventHandler delegate shape.
        /// </summary>
        internal sealed class DoWorkHandlerWrapper
        {
            public FSharpFunc<object, FSharpFunc<DoWorkEventArgs, Unit>> callback;

            public DoWorkHandlerWrapper(FSharpFunc<object, FSharpFunc<DoWorkEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, DoWorkEventArgs e)
            {
                FSharpFunc<object, DoWorkEventArgs>.InvokeFast<Unit>(callback, sender, e);
            }
        }

        internal class DoWorkHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<DoWorkEventArgs, Unit>>, DoWorkEventHandler>
        {
            internal DoWorkHandlerFactory()
            {
            }

            public override DoWorkEventHandler Invoke(FSharpFunc<object, FSharpFunc<DoWorkEventArgs, Unit>> callback)
            {
                return new DoWorkEventHandler(new DoWorkHandlerWrapper(callback).Invoke);
            }
        }

        internal class TokenLexer : FSharpFunc<LexBuffer<char>, MIParser.token>
        {
            internal TokenLexer()
            {
            }

            public override MIParser.token Invoke(LexBuffer<char> lexbuf)
            {
                return MILexer._fslex_token(0, lexbuf);
            }
        }

        /// <summary>
        /// Entry point of the read thread
        /// </summary>    
        internal class OutputReaderLoop : FSharpFunc<DoWorkEventArgs, Unit>
        {
            public GDBOutputReader @this;

            public override Unit Invoke(DoWorkEventArgs args)
            {
                // Cancellation is checked only between lines, so a blocked ReadLine delays
                // stopping until GDB writes or closes its output.
                while (!@this.worker.CancellationPending)
                {
                    var curLine = @this.gdbProcess.StandardOutput.ReadLine();
                    // A null line means GDB's output has closed; the loop keeps polling until
                    // cancellation is requested.
                    if (curLine != null)
                    {
                        Log.GDBTrace.Invoke(curLine);
                        var lexbuf = LexBuffer<char>.FromString(curLine);
                        try
                        {
                            // Each line is parsed on its own, so one record must fit on a single
                            // line.
                            var output = MIParser.tables().Interpret<char>(new TokenLexer(), lexbuf, 0);
                            MIOutput curOutput = (MIOutput)output;

                            // Result records go to the queue that ExecuteWithTimeout reads; null
                            // records such as prompts are dropped; everything else goes to the
                            // out-of-band queue.
                            if (curOutput is MIOutput.Result result)
                            {
                                // A reply owed to a command that timed out is dropped.
                                lock (@this.resultQ.Messages)
                                {
                                    if (@this.lateResults > 0)
                                        @this.lateResults--;
                                    else
                                        @this.resultQ.Post(result.item);
                                }
                            }
                            else if (curOutput is MIOutput._NullRecord)
                                { }
                            else
                            {
                                @this.obQ.Post(((MIOutput.OutOfBand)curOutput).item);
                            }
                        }
                        catch (Exception e)
                        {
                            // A parse error is logged with its column (offset from the start of
                            // the line), and the line is skipped so the loop keeps running.
                            var lastpos = lexbuf.EndPos;
                            Log.GDBTrace.Invoke("parse error at " + (lastpos.pos_cnum - lastpos.pos_bol));
                        }
                    }
                }

                // Reports the run as cancelled, since leaving the loop always means cancellation
                // was requested.
                args.Cancel = true;
                return null;
            }
        }

        internal class RunCompletedAdder : FSharpFunc<RunWorkerCompletedEventHandler, Unit>
        {
            public BackgroundWorker eventTarget;

            internal RunCompletedAdder(BackgroundWorker eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(RunWorkerCompletedEventHandler eventDelegate)
            {
                eventTarget.RunWorkerCompleted += eventDelegate;
                return null;
            }
        }

        internal class RunCompletedRemover : FSharpFunc<RunWorkerCompletedEventHandler, Unit>
        {
            public BackgroundWorker eventTarget;

            internal RunCompletedRemover(BackgroundWorker eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            public override Unit Invoke(RunWorkerCompletedEventHandler eventDelegate)
            {
                eventTarget.RunWorkerCompleted -= eventDelegate;
                return null;
            }
        }

        internal sealed class RunCompletedHandlerWrapper
        {
            public FSharpFunc<object, FSharpFunc<RunWorkerCompletedEventArgs, Unit>> callback;

            public RunCompletedHandlerWrapper(FSharpFunc<object, FSharpFunc<RunWorkerCompletedEventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, RunWorkerCompletedEventArgs e)
            {
                FSharpFunc<object, RunWorkerCompletedEventArgs>.InvokeFast<Unit>(callback, sender, e);
            }
        }

        internal class RunCompletedHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<RunWorkerCompletedEventArgs, Unit>>, RunWorkerCompletedEventHandler>
        {
            internal RunCompletedHandlerFactory()
            {
            }

            public override RunWorkerCompletedEventHandler Invoke(FSharpFunc<object, FSharpFunc<RunWorkerCompletedEventArgs, Unit>> callback)
            {
                return new RunWorkerCompletedEventHandler(new RunCompletedHandlerWrapper(callback).Invoke);
            }
        }

        /// <summary>
        /// Completion of output from gdb
        /// </summary>
        internal class CompletedFlagSetter : FSharpFunc<RunWorkerCompletedEventArgs, Unit>
        {
            public GDBOutputReader @this;

            public override Unit Invoke(RunWorkerCompletedEventArgs args)
            {
                // Marks the reader finished so others can tell the read thread has ended.
                @this.completed = true;
                return null;
            }
        }
    }
}
