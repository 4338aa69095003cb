/*
 * Checks the trace log. The log is opened once per application domain and written only if its file
 * already exists then. Each case therefore runs in a fresh domain, and the file is read back after
 * that domain unloads.
 */
using System;
using System.IO;
using Microsoft.FSharp.Core;
using Xunit;

namespace GDBAdapter.Tests
{
    public class LogTests
    {
        // The log is opened once per application domain, so each case runs in a domain of its own.
        static void InNewDomain(CrossAppDomainDelegate action)
        {
            // The new domain reuses this domain's setup, so it finds the same assemblies and base
            // directory.
            var domain = AppDomain.CreateDomain("log", null, AppDomain.CurrentDomain.SetupInformation);
            try { domain.DoCallBack(action); }
            finally { AppDomain.Unload(domain); }
        }

        static void DebugLine()
        {
            Log.Debug<int>().Invoke(new PrintfFormat<FSharpFunc<int, Unit>, TextWriter, Unit, Unit>("debug line %d")).Invoke(42);
        }

        static void SetBreakpointAndLog()
        {
            using (var engine = new Engine("hello"))
                engine.Process.SetBreakpoint("hello.c", 7, "client");
            DebugLine();
        }

        [Fact]
        public void TraceLogHoldsCommandsAndGdbLinesOnlyWhenItsFileExists()
        {
            var log = AdapterSupport.TraceLog.LogFile;
            // The file is deleted first so that the domain below starts with no log file.
            File.Delete(log);
            Assert.NotNull(Log.GDBTrace); // this domain's log stays off

            InNewDomain(DebugLine);
            // Without the file, logging in a new domain does not create one.
            Assert.False(File.Exists(log));

            // The file made with "old" exists when the next domain starts, so that domain logs to
            // it; the later check shows the old text was replaced.
            File.WriteAllText(log, "old");
            try
            {
                InNewDomain(SetBreakpointAndLog);
                string text;
                // The file is opened with ReadWrite sharing so the read works even if another
                // handle to the log is still open.
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    text = reader.ReadToEnd();
                Assert.DoesNotContain("old", text);
                Assert.Contains("=thread-group-added,id=\"i1\"\n", text);
                // Commands sent to GDB appear with a "------>" prefix, and GDB's lines appear as
                // received.
                Assert.Contains("------>-break-insert -f \"hello.c:7\"\n", text);
                Assert.Contains("^done,bkpt={number=\"1\"", text);
                Assert.Contains("------>-gdb-exit\n", text);
                // The debug line is written after the engine's using block ends, so it is the last
                // line in the file.
                Assert.EndsWith("debug line 42\n", text);
            }
            finally
            {
                File.Delete(log);
            }
        }
    }
}
