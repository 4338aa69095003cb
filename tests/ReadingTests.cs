/*
 * Parses single GDB/MI lines with the generated parser tables and the adapter's token lexer. It
 * checks what each kind of line becomes: result records of each class, async and notify records,
 * stream output, prompts, nested tuples and lists with repeated keys, and lines that must fail.
 */
using System;
using System.Linq;
using AdapterSupport;
using GDBAdapter.MIAst;
using Microsoft.FSharp.Text.Lexing;
using Xunit;

namespace GDBAdapter.Tests
{
    /// <summary>One GDB/MI line at a time, read as EventBindings.OutputReaderLoop reads it.</summary>
    public class ReadingTests
    {
        static MIOutput Read(string line)
        {
            // The parse starts in state 0, and its result is cast to MIOutput.
            return (MIOutput)MIParser.tables().Interpret(new EventBindings.TokenLexer(), LexBuffer<char>.FromString(line), 0);
        }

        static ResultRecord Result(string line) => ((MIOutput.Result)Read(line)).item;

        /// <summary>
        /// This is internal so ErrorPathTests can build records to post straight into the reader's
        /// queue.
        /// </summary>
        internal static OutOfBandRecord OutOfBand(string line) => ((MIOutput.OutOfBand)Read(line)).item;

        [Fact]
        public void ResultRecordsOfEachClass()
        {
            var done = (ResultRecord.Done)Result("^done,bkpt={number=\"1\",type=\"breakpoint\",addr=\"0x00000000004011ae\",thread-groups=[\"i1\"],times=\"0\"}");
            // Results are indexed by key at each level, through nested tuples and lists.
            Assert.Equal("1", done.item["bkpt"]["number"].String);
            Assert.Equal("i1", done.item["bkpt"]["thread-groups"].List.Single().String);
            // A bare ^done carries an empty result map.
            Assert.Empty(((ResultRecord.Done)Result("^done")).item);
            Assert.Equal(ResultRecord.tag_Running, Result("^running").Tag);
            Assert.Equal(ResultRecord.tag_Connected, Result("^connected").Tag);
            Assert.Equal(ResultRecord.tag_Exit, Result("^exit").Tag);
            var error = (ResultRecord.Error)Result("^error,msg=\"No symbol \\\"nope\\\" in current context.\"");
            // The message keeps its escaped quotes as backslash and quote; the escapes are not
            // decoded.
            Assert.Equal("No symbol \\\"nope\\\" in current context.", error.item);
        }

        [Fact]
        public void AsyncStreamAndPromptRecords()
        {
            var stopped = (OutOfBandRecord.Stopped)OutOfBand("*stopped,reason=\"breakpoint-hit\",disp=\"keep\",bkptno=\"1\",frame={addr=\"0x00000000004011ae\",func=\"main\",args=[{name=\"argc\",value=\"1\"}],file=\"t.c\",line=\"11\"},thread-id=\"1\",stopped-threads=\"all\",core=\"1\"");
            Assert.Equal("breakpoint-hit", stopped.item["reason"].String);
            Assert.Equal("argc", stopped.item["frame"]["args"].List.Head["name"].String);
            var loaded = (OutOfBandRecord.LibraryLoaded)OutOfBand("=library-loaded,id=\"/lib/x86_64-linux-gnu/libc.so.6\",symbols-loaded=\"0\",thread-group=\"i1\",ranges=[{from=\"0x00007ffff7dfb380\",to=\"0x00007ffff7f4f22d\"}]");
            Assert.Equal("/lib/x86_64-linux-gnu/libc.so.6", loaded.item["id"].String);
            Assert.Equal("i9", ((OutOfBandRecord.LibraryUnloaded)OutOfBand("=library-unloaded,id=\"i9\"")).item["id"].String);
            Assert.Equal("i1", ((OutOfBandRecord.ThreadGroupAdded)OutOfBand("=thread-group-added,id=\"i1\"")).item["id"].String);
            Assert.Equal("i1", ((OutOfBandRecord.ThreadGroupRemoved)OutOfBand("=thread-group-removed,id=\"i1\"")).item["id"].String);
            // *running, =breakpoint-modified and +download all become NullObRecord.
            Assert.Equal(OutOfBandRecord.tag_NullObRecord, OutOfBand("*running,thread-id=\"all\"").Tag);
            Assert.Equal(OutOfBandRecord.tag_NullObRecord, OutOfBand("=breakpoint-modified,bkpt={number=\"1\",thread-groups=[\"i1\"]}").Tag);
            Assert.Equal(OutOfBandRecord.tag_NullObRecord, OutOfBand("+download,section=\".text\"").Tag);
            // Stream text keeps the escape \n as two characters.
            Assert.Equal("GNU gdb 13.1\\n", ((OutOfBandRecord.ConsoleStreamOutput)OutOfBand("~\"GNU gdb 13.1\\n\"")).item);
            Assert.Equal("out", ((OutOfBandRecord.TargetStreamOutput)OutOfBand("@\"out\"")).item);
            Assert.Equal("warning", ((OutOfBandRecord.LogStreamOutput)OutOfBand("&\"warning\"")).item);
            // The prompt becomes _NullRecord whether or not it ends with a space.
            Assert.IsType<MIOutput._NullRecord>(Read("(gdb) "));
            Assert.IsType<MIOutput._NullRecord>(Read("(gdb)"));
        }

        [Fact]
        public void NestedValuesListsAndRepeatedKeys()
        {
            var args = (ResultRecord.Done)Result("^done,stack-args=[frame={level=\"0\",args=[{name=\"argc\",value=\"1\"},{name=\"argv\",value=\"0x7fffffffe6c8\"}]}]");
            Assert.Equal(new[] { "argc", "argv" }, args.item["stack-args"]["frame"]["args"].List.Select(a => a["name"].String));
            var stack = (ResultRecord.Done)Result("^done,stack=[frame={level=\"0\",func=\"add\"},frame={level=\"1\",func=\"main\"}]");
            // A list of repeated frame= entries can be read either by the key through Multi or as
            // a plain List; both give add then main.
            Assert.Equal(new[] { "add", "main" }, stack.item["stack"]["frame"].Multi.Select(f => f["func"].String));
            Assert.Equal(new[] { "add", "main" }, stack.item["stack"].List.Select(f => f["func"].String));
            var one = (ResultRecord.Done)Result("^done,numchild=\"1\",children=[child={name=\"var1.x\",exp=\"x\",numchild=\"0\",type=\"int\"}],has_more=\"0\"");
            // A single child is still read through Multi, as a one-item sequence.
            Assert.Equal("x", one.item["children"]["child"].Multi.Single()["exp"].String);
            var memory = (ResultRecord.Done)Result("^done,addr=\"0x00000000004052a0\",nr-bytes=\"2\",memory=[{addr=\"0x00000000004052a0\",data=[\"0x48\",\"0x00\"]}]");
            Assert.Equal(new[] { "0x48", "0x00" }, memory.item["memory"].List.Head["data"].List.Select(v => v.String));
            var names = (ResultRecord.Done)Result("^done,register-names=[\"rax\",\"\",\"rbx\"]");
            // An empty register name is kept, so the names keep their positions.
            Assert.Equal(new[] { "rax", "", "rbx" }, names.item["register-names"].List.Select(v => v.String));
            Assert.Empty(((ResultRecord.Done)Result("^done,locals=[]")).item["locals"].List);
            Assert.Equal("0x4020 \\\"segv\\\"", ((ResultRecord.Done)Result("^done,value=\"0x4020 \\\"segv\\\"\"")).item["value"].String);
        }

        [Theory]
        [InlineData("total 7")]
        [InlineData("^done,value=\"1\" trailing")]
        [InlineData("^done,value={")]
        [InlineData("%weird")]
        public void ProgramOutputAndBrokenLinesAreNotRecords(string line)
        {
            var lexbuf = LexBuffer<char>.FromString(line);
            // Any exception counts: characters the lexer matches to no rule raise FormatException,
            // and other failures come from the grammar.
            Assert.ThrowsAny<Exception>(() => MIParser.tables().Interpret(new EventBindings.TokenLexer(), lexbuf, 0));
        }
    }
}
