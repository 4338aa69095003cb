using System;
using System.Linq;
using GDBAdapter.MIAst;
using Microsoft.FSharp.Collections;
using Microsoft.VisualStudio.Debugger.Interop;
using Xunit;

namespace GDBAdapter.Tests
{
    public class InspectionTests
    {
        /// <summary>inspect.c stopped in show(), called from main.</summary>
        static Engine StopInShow() => Engine.StopAt("inspect", 8);

        /// <summary>
        /// Single fails the test when the name is missing or appears twice.
        /// </summary>
        static VariableInformation Named(VariableInformation[] variables, string name) => variables.Single(v => v.m_name == name);

        static VariableObject Variable(params (string key, string value)[] fields)
        {
            // Each field becomes a Const value in an F# map, and the object is built with no
            // process around it.
            var map = MapModule.OfSeq(fields.Select(f => Tuple.Create(f.key, Value.NewConst(f.value))));
            return new VariableObject(null, "*", "v", map);
        }

        [Fact]
        public void FramesCarryLevelFunctionAndSourcePosition()
        {
            using (var engine = StopInShow())
            {
                var frames = engine.Thread.StackFrames;
                // Frame 0 is show and frame 1 its caller main, and the thread is the only one.
                Assert.Equal(new[] { (0, "show"), (1, "main") }, frames.Select(f => (f.Level, f.FunctionName)));
                Assert.Same(engine.Thread, engine.Process.GetThreads().Single());
                // The thread context for a zero handle is the same object as frame 0, not a copy.
                Assert.Same(frames[0], engine.Process.GetThreadContext(IntPtr.Zero));
                string file = "", function = "";
                uint line = 0, args = 0, locals = 0;
                Assert.True(engine.Process.GetSourceInformation(frames[1], ref file, ref function, ref line, ref args, ref locals));
                var source = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "programs", "inspect.c");
                Assert.Equal((source, "main", 16u, 0u, 3u), (file, function, line, args, locals));

                // A stop selects frame 0 again, here one that raises no event.
                engine.Process.StackSelectFrame(frames[1]);
                engine.Process.Session.ExecuteCommand("-exec-until 9");
                System.Threading.Thread.Sleep(500);
                // After that stop, this second selection of frame 1 must reach GDB, and level "1"
                // shows that it did.
                engine.Process.StackSelectFrame(frames[1]);
                Assert.Equal("1", engine.Process.Session.StackInfoFrame()["level"].String);
            }
        }

        [Fact]
        public void ArgumentsAndLocalsWithChildrenAndWideStrings()
        {
            using (var engine = StopInShow())
            {
                var frames = engine.Thread.StackFrames;
                var args = engine.Process.GetFunctionArguments(frames[0]);
                var p = Named(args, "p");
                // The struct shows "{...}" as its value, and its fields appear as children named x
                // and y.
                Assert.Equal(("struct pt", "{...}"), (p.m_typeName, p.m_value));
                Assert.Equal(new[] { "x = 3", "y = 4" }, p.children.Select(c => c.m_name + " = " + c.m_value));
                var name = Named(args, "name");
                Assert.Equal("AECHAR *", name.m_typeName);
                // The AECHAR pointer shows as the text "Hi" and has an empty child array, not
                // null.
                Assert.Equal("Hi", name.m_value);
                Assert.Empty(name.children);
                Assert.Equal("7", Named(engine.Process.GetFunctionLocals(frames[0]), "total").m_value);
                Assert.Equal("7", Named(engine.Process.GetFunctionLocals(frames[1]), "count").m_value);

                // An expression GDB cannot evaluate keeps its name, reports "Invalid Expression"
                // as both type and value, and has null children.
                VariableInformation invalid = new VariableObject(engine.Process, "no_such_variable");
                Assert.Equal(("no_such_variable", "Invalid Expression", "Invalid Expression"), (invalid.m_name, invalid.m_typeName, invalid.m_value));
                Assert.Null(invalid.children);

                // A new stop deletes the variable objects of the frames it replaces.
                var session = engine.Process.Session;
                // This is the name GDB gave p's variable object: it evaluates before the step and
                // fails after it.
                var old = ((VariableObject)p).Attributes["name"].String;
                Assert.IsType<ResultRecord.Done>(session.ExecuteCommand("-var-evaluate-expression " + old));
                engine.Process.Step(engine.Thread, (uint)enum_STEPKIND.STEP_OVER, 0);
                engine.Next("OnStepComplete");
                Assert.IsType<ResultRecord.Error>(session.ExecuteCommand("-var-evaluate-expression " + old));
            }
        }

        [Fact]
        public void RegisterListHoldsEveryNamedRegister()
        {
            using (var engine = StopInShow())
            {
                var cpu = engine.Process.GetRegisterList(engine.Thread.Context);
                Assert.Equal("CPU", cpu.m_name);
                var names = engine.Process.Session.DataListRegisterNames();
                // The children follow DataListRegisterNames one for one and in the same order.
                Assert.Equal(names, cpu.children.Select(r => r.m_name));
                // The rip register's value equals the address of the stopped frame.
                Assert.Equal(engine.Thread.Context.Frame["addr"].String, Named(cpu.children, "rip").m_value);
            }
        }

        [Fact]
        public void MemoryIsReadOneByteAStringAndAFailedReadGivesNone()
        {
            using (var engine = StopInShow())
            {
                var name = Named(engine.Process.GetFunctionArguments(engine.Thread.Context), "name");
                // Four bytes read at name's address come back as hex text, "Hi" stored as two-byte
                // characters.
                Assert.Equal(new[] { "0x48", "0x00", "0x69", "0x00" }, engine.Process.ReadMemory(name.m_address, 4));
                // A failed read at address 0 gives an empty array rather than throwing.
                Assert.Empty(engine.Process.ReadMemory(0, 4));
            }
        }

        [Fact]
        public void VariableRulesWithoutGdb()
        {
            // AECHAR arrays and single pointers count as strings, but a pointer to a pointer does
            // not.
            Assert.True(Variable(("type", "AECHAR [32]")).IsAECHARString());
            Assert.True(Variable(("type", "AECHAR *")).IsAECHARString());
            Assert.False(Variable(("type", "AECHAR **")).IsAECHARString());
            // A numchild of 257 gives an empty child array, not null.
            Assert.Empty(((VariableInformation)Variable(("numchild", "257"))).children);
            // The address is parsed from the value's text before the space: "0x1f <buf>" gives 31,
            // and the plain decimal "42" gives 42.
            Assert.Equal(31u, ((VariableInformation)Variable(("value", "0x1f <buf>"))).m_address);
            Assert.Equal(42u, ((VariableInformation)Variable(("value", "42"))).m_address);
            var bare = (VariableInformation)Variable();
            // With no type or value attributes, the fallback texts are reported.
            Assert.Equal(("No type Information", "Expression evaluation error"), (bare.m_typeName, bare.m_value));
        }
    }
}
