/*
 * Drives a DebuggedProcess from the console. Main turns the command line into a LaunchInfo, and
 * Run starts a pump thread that dispatches debug events while the main thread reads one command
 * per line and calls the matching DebuggedProcess method. The Program is handed to DebuggedProcess
 * as its IEngineCallback, and its callback members print "event:" lines, adding the source
 * position when a thread is given. The local flag quitting is shared by both threads and lets Run
 * stop the pump after Terminate. On end of input or "quit", Run waits for the pump before
 * returning 0.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using GDBAdapter;
using Microsoft.VisualStudio.Debugger.Interop;

// The engine's part, from the console: Example PROGRAM [KEY=VALUE ...], then one command a line.
class Program : IEngineCallback
{
    static readonly TextWriter output = Console.Out;
    DebuggedProcess process;

    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            output.WriteLine("usage: Example PROGRAM [KEY=VALUE ...]");
            // With no program named the exit code is 2; a normal end of Run gives 0.
            return 2;
        }
        // The pump echoes every record, a timeout 20 times a second: keep it off this console.
        Console.SetOut(TextWriter.Null);
        // Every argument after the program is joined with CRLF into one string, so "Example a.out
        // x=1 y=2" passes "x=1\r\ny=2", and with no options the string is empty.
        var launchInfo = new LaunchInfo(Path.GetFullPath(args[0]), "", Directory.GetCurrentDirectory(), "",
            string.Join("\r\n", args.Skip(1)), 0, 0, 0, 0);
        var program = new Program();
        // The Program itself is the callback, so each On... member below runs when DebuggedProcess
        // reports that event.
        program.process = new DebuggedProcess(program, launchInfo);
        return program.Run();
    }

    int Run()
    {
        bool quitting = false;
        var pump = new Thread(() =>
        {
            // An exception from one dispatch is printed and the loop goes on. The loop ends when
            // quitting is set or Session.Process has exited, and only the second case prints "gdb
            // ended".
            while (!quitting && !process.Session.Process.HasExited)
            {
                try { process.WaitForAndDispatchDebugEvent(ResumeEventPumpFlags.None); }
                catch (Exception e) { output.WriteLine("error: " + e.Message); }
            }
            if (!quitting)
                output.WriteLine("gdb ended");
        });
        pump.Start();
        var clients = new Dictionary<string, object>();
        // Every continue, step, next, out, where, vars and regs command works on this one thread,
        // the first that GetThreads returns when Run starts.
        var thread = process.GetThreads()[0];
        string line;
        while ((line = Console.In.ReadLine()) != null && line != "quit")
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            // A missing argument, a bad number or an unknown key throws inside the switch. The
            // catch prints the message and the next line is read.
            try
            {
                switch (words[0])
                {
                    case "break":
                        // The FILE:LINE text is itself the client object passed to SetBreakpoint.
                        // It is stored under its own text so that clear can hand RemoveBreakpoint
                        // the same object.
                        clients[words[1]] = words[1];
                        var colon = words[1].LastIndexOf(':');
                        process.SetBreakpoint(words[1].Substring(0, colon), uint.Parse(words[1].Substring(colon + 1)), words[1]);
                        break;
                    case "clear":
                        // A FILE:LINE never set with break is not in clients, so the dictionary
                        // throws KeyNotFoundException.
                        process.RemoveBreakpoint(0, clients[words[1]]);
                        break;
                    case "run": process.ResumeFromLaunch(); break;
                    case "continue": process.Continue(thread); break;
                    case "step": process.Step(thread, (uint)enum_STEPKIND.STEP_INTO, 0); break;
                    case "next": process.Step(thread, (uint)enum_STEPKIND.STEP_OVER, 0); break;
                    case "out": process.Step(thread, (uint)enum_STEPKIND.STEP_OUT, 0); break;
                    case "pause": process.Break(); break;
                    case "where":
                        foreach (var frame in thread.StackFrames)
                            output.WriteLine("#" + frame.Level + " " + frame.FunctionName + Position(frame));
                        break;
                    case "vars":
                        var context = process.GetThreadContext(thread.Handle);
                        Print(process.GetFunctionArguments(context), "arg ");
                        Print(process.GetFunctionLocals(context), "local ");
                        break;
                    case "regs":
                        foreach (var register in process.GetRegisterList(process.GetThreadContext(thread.Handle)).children)
                            output.WriteLine(register.m_name + " = " + register.m_value);
                        break;
                    case "mem":
                        // The address is read as hexadecimal when it starts with "0x" and as
                        // decimal otherwise, and the count is always decimal. For example, "mem
                        // 0x1000 4" reads 4 from address 4096 and prints the values separated by
                        // spaces.
                        output.WriteLine(string.Join(" ", process.ReadMemory(Convert.ToUInt32(words[1], words[1].StartsWith("0x") ? 16 : 10), uint.Parse(words[2]))));
                        break;
                    default:
                        output.WriteLine("commands: break FILE:LINE, clear FILE:LINE, run, continue, step, next, out, pause, where, vars, regs, mem ADDRESS COUNT, quit");
                        break;
                }
            }
            catch (Exception e)
            {
                output.WriteLine("error: " + e.Message);
            }
        }
        // The pump still runs, to dispatch the stop that interrupting a running program brings.
        process.Terminate();
        // Because quitting is set only after Terminate has returned, the pump does not print "gdb
        // ended" on quit, and Join waits for its current dispatch to finish.
        quitting = true;
        pump.Join();
        return 0;
    }

    /// <summary>
    /// Prints each variable, then its children two spaces deeper while depth is below 2. A struct's
    /// members and their members are printed, but nothing further down.
    /// </summary>
    static void Print(IEnumerable<VariableInformation> variables, string indent, int depth = 0)
    {
        foreach (var v in variables)
        {
            output.WriteLine(indent + v.m_typeName + " " + v.m_name + " = " + v.m_value);
            if (depth < 2 && v.children != null)
                Print(v.children, indent + "  ", depth + 1);
        }
    }

    string Position(FrameContext frame)
    {
        string file = "", function = "";
        uint line = 0, args = 0, locals = 0;
        // GetSourceInformation fills the ref values. On success this gives, for example, " at
        // main.c:12 in main (2 args, 3 locals)". On failure it gives an empty string, so a frame
        // shows only its level and function.
        return process.GetSourceInformation(frame, ref file, ref function, ref line, ref args, ref locals)
            ? " at " + file + ":" + line + " in " + function + " (" + args + " args, " + locals + " locals)" : "";
    }

    void Event(string text, DebuggedThread thread = null)
    {
        // Events without a thread, such as module-load or process-exit, get no position.
        output.WriteLine("event: " + text + (thread != null ? Position(thread.Context) : ""));
    }

    public void OnModuleLoad(DebuggedModule module) => Event("module-load " + module.Name + " order " + module.GetLoadOrder());
    public void OnModuleUnload(DebuggedModule module) => Event("module-unload " + module.Name);
    public void OnSymbolSearch(DebuggedModule module, string status, uint dwStatusFlags) => Event("symbol-search " + module.Name);
    public void OnThreadStart(DebuggedThread thread) => Event("thread-start " + thread.Id);
    public void OnBreakpoint(DebuggedThread thread, ReadOnlyCollection<object> clients, uint address) => Event("breakpoint " + string.Join(",", clients), thread);
    public void OnStepComplete(DebuggedThread thread) => Event("step-complete", thread);
    public void OnAsyncBreakComplete(DebuggedThread thread) => Event("async-break-complete", thread);
    public void OnException(DebuggedThread thread, string message, uint code) => Event("exception \"" + message + "\" code " + code, thread);
    public void OnProcessExit(uint exitCode) => Event("process-exit " + exitCode);
    public void OnProgramDestroy(uint exitCode) => Event("program-destroy " + exitCode);
}
