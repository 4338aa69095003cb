/*
 * Runs hello to its end and checks the order of what it reports. SOLIBPATH first reaches GDB's
 * solib-search-path. Then come the executable's load with order 1, its symbol search, the start of
 * the thread, a second module with order 2, and exit code 0, after which GDB itself ends.
 */
using System.IO;
using GDBAdapter.MIAst;
using Xunit;

namespace GDBAdapter.Tests
{
    public class LaunchTests
    {
        [Fact]
        public void LaunchedProgramReportsEntryModuleThreadAndLibrariesThenRunsToItsEnd()
        {
            var exe = Engine.Build("hello");
            using (var engine = new Engine("hello", "SOLIBPATH=" + Path.GetTempPath()))
            {
                var shown = (ResultRecord.Done)engine.Process.Session.ExecuteCommand("-gdb-show solib-search-path");
                Assert.Equal(Path.GetTempPath(), shown.item["value"].String);

                engine.Process.ResumeFromLaunch();
                // Because Next consumes each event it finds, the later OnModuleLoad call finds
                // only the load that follows the thread start.
                var entry = (DebuggedModule)engine.Next("OnModuleLoad")[0];
                Assert.Equal(exe, entry.Name);
                Assert.Equal(1u, entry.GetLoadOrder());
                Assert.Same(entry, engine.Next("OnSymbolSearch")[0]);
                Assert.Same(engine.Thread, engine.Next("OnThreadStart")[0]);
                Assert.Equal(2u, ((DebuggedModule)engine.Next("OnModuleLoad")[0]).GetLoadOrder());
                Assert.Equal(0u, engine.Next("OnProcessExit")[0]);
                // GDB ends on its own once the program exits, within 5 s.
                Assert.True(engine.Process.Session.Process.WaitForExit(5000), "GDB did not end");
            }
        }
    }
}
