/*
 * Tests of run control for a GDB-backed debug engine. Each test builds its own `Engine` in a
 * `using` block, sets program arguments or breakpoints through `Process` and its MI `Session`,
 * then resumes. `Next(name)` waits for a named callback and returns that callback's arguments,
 * which the tests check against thread, line, locals and exit codes. Arguments and breakpoints are
 * set before `ResumeFromLaunch`, so they apply from the first instruction.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using GDBAdapter.MIAst;
using Microsoft.VisualStudio.Debugger.Interop;
using Xunit;

namespace GDBAdapter.Tests
{
    public class RunControlTests
    {
        /// <summary>
        /// Sends the job name as program arguments through `-exec-arguments` before launch, then
        /// resumes, so the engine comes back with the program already running and the caller must
        /// dispose it.
        /// </summary>
        static Engine Start(string job)
        {
            var engine = new Engine("jobs");
            engine.Process.Session.ExecuteCommand("-exec-arguments " + job);
            engine.Process.ResumeFromLaunch();
            return engine;
        }

        /// <summary>
        /// Reads `nr_rows` from the `BreakpointTable` in the `-break-list` reply. The cast throws
        /// if GDB answers with anything other than a `Done` record.
        /// </summary>
        static int BreakpointCount(Engine engine)
        {
            var list = (ResultRecord.Done)engine.Process.Session.ExecuteCommand("-break-list");
            return int.Parse(list.item["BreakpointTable"]["nr_rows"].String);
        }

        [Fact]
        public void BreakpointHitReportsItsClientAndRemovedBreakpointNoLongerStops()
        {
            using (var engine = new Engine("hello"))
            {
                var client = new object();
                engine.Process.SetBreakpoint("hello.c", 7, client);
                engine.Process.Session.BreakInsert("hello.c", 16); // a breakpoint that SetBreakpoint did not record
                engine.Process.ResumeFromLaunch();
                // The hit carries the stopping thread and a collection of clients. Only the client
                // given to `SetBreakpoint` may appear there, and the third argument must be zero.
                var hit = engine.Next("OnBreakpoint");
                Assert.Same(engine.Thread, hit[0]);
                Assert.Same(client, ((ReadOnlyCollection<object>)hit[1]).Single());
                Assert.Equal(0u, hit[2]);
                Assert.Equal(7u, engine.Line());

                // Removal uses the same client object. After continuing, `Seen` must hold no
                // `OnBreakpoint` at all, so neither the removed breakpoint nor the line-16
                // breakpoint set only in the session reports one before the exit with code 0.
                engine.Process.RemoveBreakpoint(0, client);
                engine.Process.Continue(engine.Thread);
                Assert.Equal(0u, engine.Next("OnProcessExit")[0]);
                Assert.DoesNotContain("OnBreakpoint", engine.Seen());
            }
        }

        [Fact]
        public void BreakpointRemovedWhileRunningInterruptsDeletesAndRunsOn()
        {
            using (var engine = new Engine("jobs"))
            {
                var client = new object();
                engine.Process.Session.ExecuteCommand("-exec-arguments loop");
                engine.Process.SetBreakpoint("jobs.c", 12, client);
                engine.Process.ResumeFromLaunch();
                // The sleep lets the loop get going, so the removal below happens while the
                // program runs. `IsStopped` being false afterwards shows the removal resumed it.
                Thread.Sleep(500);
                engine.Process.RemoveBreakpoint(0, client);
                Assert.False(engine.Process.IsStopped);
                engine.Process.Break();
                engine.Next("OnAsyncBreakComplete");
                // Once paused, GDB's table must be empty, which proves the breakpoint was deleted
                // and not merely skipped.
                Assert.Equal(0, BreakpointCount(engine));
            }
        }

        [Fact]
        public void ContinueAndExecuteRunToTheNextStopThenToTheEnd()
        {
            using (var engine = Engine.StopAt("hello", 8))
            {
                engine.Process.Execute(engine.Thread);
                engine.Next("OnBreakpoint");
                // After `Execute` reaches the next breakpoint, the only local visible there must
                // read "8".
                Assert.Equal("8", engine.Process.GetFunctionLocals(engine.Thread.Context).Single().m_value);
                engine.Process.Continue(engine.Thread);
                engine.Next("OnProcessExit");
            }
        }

        [Fact]
        public void StepIntoOverAndOutReportTheNewPosition()
        {
            using (var engine = Engine.StopAt("hello", 14))
            {
                engine.Process.Step(engine.Thread, (uint)enum_STEPKIND.STEP_INTO, 0);
                Assert.Same(engine.Thread, engine.Next("OnStepComplete")[0]);
                Assert.Equal(("add", 7u), (engine.Thread.Context.FunctionName, engine.Line()));
                engine.Process.Step(engine.Thread, (uint)enum_STEPKIND.STEP_OVER, 0);
                engine.Next("OnStepComplete");
                Assert.Equal(8u, engine.Line());
                engine.Process.Step(engine.Thread, (uint)enum_STEPKIND.STEP_OUT, 0);
                engine.Next("OnStepComplete");
                Assert.Equal(("main", 14u), (engine.Thread.Context.FunctionName, engine.Line()));

                // Step out runs the rest of the function: the second add returns 7 + 1.
                engine.Process.Step(engine.Thread, (uint)enum_STEPKIND.STEP_OVER, 0);
                engine.Next("OnStepComplete");
                // Over, into, out, over: this steps past the second `add` call so that `total` has
                // been assigned.
                engine.Process.Step(engine.Thread, (uint)enum_STEPKIND.STEP_INTO, 0);
                engine.Next("OnStepComplete");
                engine.Process.Step(engine.Thread, (uint)enum_STEPKIND.STEP_OUT, 0);
                engine.Next("OnStepComplete");
                engine.Process.Step(engine.Thread, (uint)enum_STEPKIND.STEP_OVER, 0);
                engine.Next("OnStepComplete");
                Assert.Equal("8", engine.Process.GetFunctionLocals(engine.Thread.Context).Single(v => v.m_name == "total").m_value);

                // A step out that GDB refuses in the outermost frame ends where it began.
                engine.Process.Step(engine.Thread, (uint)enum_STEPKIND.STEP_OUT, 0);
                engine.Next("OnStepComplete");
                Assert.Equal(("main", 16u, true), (engine.Thread.Context.FunctionName, engine.Line(), engine.Process.IsStopped));

                // -exec-return pops a frame and leaves the program stopped.
                engine.Process.Session.ExecReturn();
                Assert.True(engine.Process.IsStopped);
            }
        }

        [Fact]
        public void PauseStopsTheRunningProgram()
        {
            using (var engine = Start("loop"))
            {
                // The sleep lets the loop get going before the pause, so `Break` interrupts a
                // running program and the stack still includes `main`.
                Thread.Sleep(300);
                engine.Process.Break();
                Assert.Same(engine.Thread, engine.Next("OnAsyncBreakComplete")[0]);
                Assert.True(engine.Process.IsStopped);
                Assert.Contains("main", engine.Thread.StackFrames.Select(f => f.FunctionName));

                // With no interrupt helper found, a pause sends nothing and throws nothing.
                engine.Process.Session.m_ctrlcExe = "";
                engine.Process.Break();
            }
        }

        /// <summary>
        /// Each job maps to the code expected as the exception callback's third argument.
        /// </summary>
        [Theory]
        [InlineData("segv", 2u)]
        [InlineData("abort", 1u)]
        public void FaultIsReportedAsAnException(string job, uint code)
        {
            using (var engine = Start(job))
            {
                var fault = engine.Next("OnException");
                Assert.Equal(engine.Process.GetExceptionMessage(engine.Thread.Context.Frame), fault[1]);
                // The message is the one `GetExceptionMessage` builds for the current frame, with
                // two spaces before "at".
                Assert.StartsWith("Exception  at 0x", (string)fault[1]);
                Assert.Equal(code, fault[2]);
            }
        }

        [Fact]
        public void LoadedAndUnloadedLibrariesAreReported()
        {
            using (var engine = Start("modules"))
            {
                // Load order counts from 1 in the order modules are reported. `libm.so.6` is
                // fourth, and its unload comes before the exit with code 10.
                Assert.Equal(1u, ((DebuggedModule)engine.Next("OnModuleLoad")[0]).GetLoadOrder());
                Assert.Equal(2u, ((DebuggedModule)engine.Next("OnModuleLoad")[0]).GetLoadOrder());
                Assert.Equal(3u, ((DebuggedModule)engine.Next("OnModuleLoad")[0]).GetLoadOrder());
                var libm = (DebuggedModule)engine.Next("OnModuleLoad")[0];
                Assert.Equal((4u, "libm.so.6"), (libm.GetLoadOrder(), System.IO.Path.GetFileName(libm.Name)));
                Assert.Same(libm, engine.Next("OnModuleUnload")[0]);
                Assert.Equal(10u, engine.Next("OnProcessExit")[0]);
            }
        }

        [Fact]
        public void TerminateWhileRunningInterruptsGdbWhichLeaves()
        {
            using (var engine = Start("loop"))
            {
                Thread.Sleep(300);
                // `Terminate` on a running program must reach `OnProgramDestroy` with GDB's
                // process gone in under five seconds. That only happens if GDB is interrupted
                // rather than left waiting on the loop.
                var started = DateTime.Now;
                engine.Process.Terminate();
                Assert.Equal(0u, engine.Next("OnProgramDestroy")[0]);
                Assert.True(engine.Process.Session.Process.HasExited);
                Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(5), "GDB was not interrupted");
            }
        }
    }
}
