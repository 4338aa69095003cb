/*
 * Drives paths where the adapter must report nothing or fail plainly. These are removing a client
 * that was never set, a stop record without a breakpoint number posted straight into the reader's
 * queue, a program stopped by another signal, and commands that time out or run with GDB gone. A
 * last test checks MsgQ's timeout and Clear without any GDB.
 */
using System.Threading;
using GDBAdapter.MIAst;
using Microsoft.FSharp.Core;
using Xunit;

namespace GDBAdapter.Tests
{
    public class ErrorPathTests
    {
        [Fact]
        public void RemovingAClientNeverSetOrStoppingWithoutABreakpointNumberRaisesNothing()
        {
            using (var engine = new Engine("hello"))
            {
                // Index 0 paired with a fresh object names a client that was never registered; the
                // call must return without an event.
                engine.Process.RemoveBreakpoint(0, new object());
                // Posting into obQ skips GDB: the record reads like a breakpoint hit but carries
                // no bkptno.
                engine.Process.Session.m_outputReader.obQ.Post(ReadingTests.OutOfBand("*stopped,reason=\"breakpoint-hit\",disp=\"keep\""));
                // The sleep gives the pump time to dispatch the record, after which the process
                // counts as stopped and no event has been queued.
                Thread.Sleep(300);
                Assert.True(engine.Process.IsStopped);
                Assert.Empty(engine.Seen());
            }
        }

        [Fact]
        public void OtherSignalLeavesTheProgramStoppedWithNoEvent()
        {
            using (var engine = new Engine("jobs"))
            {
                // The jobs program gets "usr1" as its argument. The test expects it to stop with
                // no exception or exit event, after which Continue still runs it to its exit.
                engine.Process.Session.ExecuteCommand("-exec-arguments usr1");
                engine.Process.ResumeFromLaunch();
                Thread.Sleep(1500);
                Assert.True(engine.Process.IsStopped);
                Assert.DoesNotContain("OnException", engine.Seen());
                Assert.DoesNotContain("OnProcessExit", engine.Seen());
                engine.Process.Continue(engine.Thread);
                engine.Next("OnProcessExit");
            }
        }

        [Fact]
        public void CommandGetsAnErrorRecordWithNoReplyAndWhenNotConnected()
        {
            using (var engine = new Engine("jobs"))
            {
                var session = engine.Process.Session;
                // The shell command sleeps for 1 s, longer than the 300 ms allowed, so the result
                // is an Error record whose text is "timeout".
                var slow = session.ExecuteCommandWithTimeout("-interpreter-exec console \"shell sleep 1\"", FSharpOption<int>.Some(300));
                Assert.Equal("timeout", ((ResultRecord.Error)slow).item);
                // Getting "2" shows that the shell command's late reply is not taken as the reply
                // to this later command.
                Assert.Equal("2", session.DataEvaluateExpression("1+1")); // not the late reply to the shell
                session.ExecuteCommand("-exec-arguments loop");
                engine.Process.ResumeFromLaunch();
                // While the program runs, this command gets no reply within 300 ms and times out
                // in the same way.
                var busy = session.ExecuteCommandWithTimeout("-stack-info-depth", FSharpOption<int>.Some(300));
                Assert.Equal("timeout", ((ResultRecord.Error)busy).item);
                engine.Process.Terminate();
                // After Terminate the command fails at once with "Not connected" rather than
                // waiting.
                Assert.Equal("Not connected", ((ResultRecord.Error)session.ExecuteCommand("-stack-info-depth")).item);
            }
        }

        [Fact]
        public void QueueGetTimesOutAndClearDropsWhatWasPosted()
        {
            var queue = new MsgQ<string>();
            // Get returns an F# option, and its None is null, which is what an empty queue gives
            // after 50 ms.
            Assert.Null(queue.Get(50));
            queue.Post("a");
            queue.Post("b");
            // Clear drops both posted items, yet the queue still works for later posts.
            queue.Clear();
            Assert.Null(queue.Get(50));
            queue.Post("c");
            Assert.Equal("c", queue.Get(50).Value);
        }
    }
}
