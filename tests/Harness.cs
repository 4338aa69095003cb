/*
 * Engine is the test side of the callback interface. It compiles a C program with gcc, creates a
 * DebuggedProcess for it, and runs a pump thread that dispatches debug events until told to stop
 * or GDB exits. Each callback appends its name and arguments to a list under that list's lock and
 * wakes any waiter. Next waits on the same monitor for a named event and consumes it together with
 * every event before it. Every engine must be disposed so that its pump thread ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GDBAdapter;
using Xunit;

namespace GDBAdapter.Tests
{
    /// <summary>
    /// The engine's part for a test: a debugged program under real GDB, the pump on its own
    /// thread, and the events it reports in order.
    /// </summary>
    sealed class Engine : IEngineCallback, IDisposable
    {
        /// <summary>
        /// Compiled programs, and the files the tests create, are kept in this folder beside the
        /// test binaries.
        /// </summary>
        internal static readonly string Built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "built");
        public readonly DebuggedProcess Process;
        readonly List<(string name, object[] args)> events = new List<(string, object[])>();
        readonly Thread pump;
        /// <summary>
        /// The flag is volatile so the pump thread sees the value Dispose sets without taking a
        /// lock.
        /// </summary>
        volatile bool stopping;

        static Engine()
        {
            // The pump echoes every record to Console.Out.
            Console.SetOut(TextWriter.Null);
        }

        /// <summary>
        /// Compiles the program and launches it with Built as its working directory and the options
        /// as given.
        /// </summary>
        public Engine(string program, string options = "")
            : this(new LaunchInfo(Build(program), "", Built, "", options, 0, 0, 0, 0))
        {
        }

        public Engine(LaunchInfo launchInfo)
        {
            Process = new DebuggedProcess(this, launchInfo);
            pump = new Thread(() =>
            {
                // The flag and the exit are checked only between dispatch calls, so Dispose's Join
                // waits for the current call to return.
                while (!stopping && !Process.Session.Process.HasExited)
                    Process.WaitForAndDispatchDebugEvent(ResumeEventPumpFlags.None);
            });
            pump.Start();
        }

        /// <summary>Compiles programs/NAME.c with gcc -g -O0 -no-pie, once.</summary>
        public static string Build(string program, string extension = "")
        {
            var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "programs", program + ".c");
            var exe = Path.Combine(Built, program + extension);
            Directory.CreateDirectory(Built);
            // The program is rebuilt only when the executable is missing or older than its source;
            // otherwise earlier tests' builds are reused.
            if (!File.Exists(exe) || File.GetLastWriteTimeUtc(exe) < File.GetLastWriteTimeUtc(source))
            {
                var gcc = System.Diagnostics.Process.Start(new ProcessStartInfo("gcc", $"-g -O0 -no-pie -o \"{exe}\" \"{source}\"") { UseShellExecute = false });
                gcc.WaitForExit();
                // A nonzero gcc exit code fails the test here, before any debugging starts.
                Assert.Equal(0, gcc.ExitCode);
            }
            return exe;
        }

        /// <summary>Runs programs/NAME.c to a breakpoint at one of its lines.</summary>
        public static Engine StopAt(string program, uint line)
        {
            var engine = new Engine(program);
            // The client object is the text "program:line".
            engine.Process.SetBreakpoint(program + ".c", line, program + ":" + line);
            engine.Process.ResumeFromLaunch();
            engine.Next("OnBreakpoint");
            return engine;
        }

        /// <summary>
        /// This takes the first thread GetThreads returns.
        /// </summary>
        public DebuggedThread Thread => Process.GetThreads()[0];

        /// <summary>Waits for the next event of that name, skipping the others before it.</summary>
        public object[] Next(string name, int timeout = 20000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeout);
            lock (events)
            {
                while (true)
                {
                    // FindIndex finds the earliest match, and RemoveRange drops it together with
                    // everything before it. For example, with [OnModuleLoad, OnThreadStart,
                    // OnBreakpoint, OnStepComplete], Next("OnBreakpoint") returns the breakpoint's
                    // arguments and leaves only [OnStepComplete].
                    int i = events.FindIndex(e => e.name == name);
                    if (i >= 0)
                    {
                        var found = events[i].args;
                        events.RemoveRange(0, i + 1);
                        return found;
                    }
                    var left = deadline - DateTime.Now;
                    // Once the deadline passes, the test fails with the names of the events still
                    // unconsumed.
                    Assert.True(left > TimeSpan.Zero, "no " + name + " event; seen: " + string.Join(", ", events.Select(e => e.name)));
                    // Wait releases the lock so Add can append. It returns on PulseAll or after
                    // the time left, and the loop then searches again.
                    Monitor.Wait(events, left);
                }
            }
        }

        /// <summary>The names of the events so far, without waiting.</summary>
        public List<string> Seen()
        {
            lock (events)
                return events.Select(e => e.name).ToList();
        }

        /// <summary>The line of frame 0 of the last stop.</summary>
        public uint Line()
        {
            // The initial values only satisfy the ref parameters; GetSourceInformation fills them.
            string file = "", function = "";
            uint line = 0, args = 0, locals = 0;
            Assert.True(Process.GetSourceInformation(Thread.Context, ref file, ref function, ref line, ref args, ref locals));
            return line;
        }

        void Add(string name, params object[] args)
        {
            lock (events)
            {
                events.Add((name, args));
                // PulseAll wakes every thread blocked in Next.
                Monitor.PulseAll(events);
            }
        }

        public void Dispose()
        {
            // The pump is stopped and joined before Terminate, so no dispatch runs while GDB is
            // being ended.
            stopping = true;
            pump.Join();
            if (!Process.Session.Process.HasExited)
                Process.Terminate();
        }

        public void OnModuleLoad(DebuggedModule module) => Add(nameof(OnModuleLoad), module);
        public void OnModuleUnload(DebuggedModule module) => Add(nameof(OnModuleUnload), module);
        /// <summary>
        /// Only the module is recorded; the status text and flags are dropped.
        /// </summary>
        public void OnSymbolSearch(DebuggedModule module, string status, uint dwStatusFlags) => Add(nameof(OnSymbolSearch), module);
        public void OnThreadStart(DebuggedThread thread) => Add(nameof(OnThreadStart), thread);
        public void OnBreakpoint(DebuggedThread thread, ReadOnlyCollection<object> clients, uint address) => Add(nameof(OnBreakpoint), thread, clients, address);
        public void OnStepComplete(DebuggedThread thread) => Add(nameof(OnStepComplete), thread);
        public void OnAsyncBreakComplete(DebuggedThread thread) => Add(nameof(OnAsyncBreakComplete), thread);
        public void OnException(DebuggedThread thread, string message, uint code) => Add(nameof(OnException), thread, message, code);
        public void OnProcessExit(uint exitCode) => Add(nameof(OnProcessExit), exitCode);
        public void OnProgramDestroy(uint exitCode) => Add(nameof(OnProgramDestroy), exitCode);
    }
}
