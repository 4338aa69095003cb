/*
 * Holds one stack frame, parsed from a GDB/MI frame tuple, with its arguments and locals as
 * VariableInformation arrays. The session-based constructor selects the frame in GDB first,
 * because the locals listing reads whatever frame is selected. It then has the debugged process
 * wrap both lists. Level, program counter and function name come from the tuple's "level", "addr"
 * and "func" entries, falling back to 0 or an empty string. cleanup runs once, guarded by
 * disposed, and hands arguments and locals to separate per-item actions.
 */
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AdapterSupport;
#nullable enable
namespace GDBAdapter
{
    public class FrameContext
    {
        public FrameContext(FSharpMap<string, MIAst.Value> frame, VariableInformation[] args, VariableInformation[] locals)
        {
            this.frame = frame;
            this.args = args;
            this.locals = locals;
            this.disposed = false;
            // A tuple without a "level" entry, such as the empty map of the parameterless
            // constructor, is treated as frame 0.
            this.level = frame.ContainsKey("level") ? LanguagePrimitives.ParseInt32(frame["level"].String) : 0;
        }
        /// <summary>
        /// A frame of the thread's stack, with its arguments and locals made while it is selected.
        /// </summary>
        public FrameContext(GDBSession session, DebuggedThread thread, MIAst.Value frame)
            : this(frame.Map, new VariableInformation[0], new VariableInformation[0])
        {
            // This must come before both listings, since StackListLocals takes no level and
            // reports the selected frame. StackSelectFrame skips the GDB command when this level
            // is already selected.
            session.StackSelectFrame(this.level);
            this.args = thread._process.GetVariables(session.StackListArguments(this.level));
            this.locals = thread._process.GetVariables(session.StackListLocals());
        }
        /// <summary>
        /// Deletes the frame's variable objects in GDB once the stop it belongs to is over.
        /// </summary>
        public void FreeThreadContext()
        {
            new FrameContextCleanups.FrameContextCleaner().Invoke(this);
        }
        public void Dispose()
        {
            this.cleanup();
            System.GC.SuppressFinalize(this);
        }
        public int Level
        {
            get
            {
                return this.level;
            }
        }
        public FSharpMap<string, MIAst.Value> Frame
        {
            get
            {
                return this.frame;
            }
        }
        public VariableInformation[] Locals
        {
            get
            {
                return this.locals;
            }
        }
        public VariableInformation[] Args
        {
            get
            {
                return this.args;
            }
        }
        public uint ProgramCounter
        {
            get
            {
                // Gives 0 when GDB reported no "addr", which cannot be told apart from a real
                // address of 0.
                return this.frame.ContainsKey("addr") ? LanguagePrimitives.ParseUInt32(this.frame["addr"].String) : 0U;
            }
        }
        public uint BasePointer
        {
            get
            {
                // Always 0, because the frame tuple is not consulted.
                return 0U;
            }
        }
        public string FunctionName
        {
            get
            {
                return this.frame.ContainsKey("func") ? this.frame["func"].String : "";
            }
        }
        public FrameContext() : this(MapModule.Empty<string, MIAst.Value>(), new VariableInformation[0], new VariableInformation[0])
        {
        }
        internal VariableInformation[] locals;

        internal FSharpMap<string, MIAst.Value> frame;

        internal VariableInformation[] args;

        internal bool disposed;

        internal int level;
        internal void cleanup()
        {
            // The flag makes every call after the first a no-op, whether it comes through Dispose
            // or directly.
            if (!this.disposed)
            {
                this.disposed = true;
                SeqModule.Iterate<VariableInformation>(new VariableDisposers.VariableInformationDisposer(), this.args);
                SeqModule.Iterate<VariableInformation>(new VariableDisposers.VariableInformationCloser(), this.locals);
                return;
            }
        }
    }
}
