/*
 * Drives one GDB process through its machine interface. The constructor starts GDB, consumes its
 * first prompt and then starts a GDBOutputReader worker; Connect applies search-path and
 * remote-target settings. Command methods build MI command strings and send them through
 * ExecuteCommandWithTimeout, which holds the session lock so these commands run one at a time.
 * They then pick fields out of a Done result or return a fixed fallback. Execution state lives in
 * m_isStopped, cleared by the exec methods and set by Stopped, and in m_selectedFrame, which lets
 * StackSelectFrame skip redundant selections.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AdapterSupport;
#nullable enable
namespace GDBAdapter
{
    public class GDBSession
    {
        public GDBSession(LaunchInfo launchInfo)
        {
            //init field
            m_launchInfo = launchInfo;
            m_gdbProcess = new Process();
            m_gdbProcess.StartInfo.FileName = (launchInfo.isDeviceTarget) ? @"arm-none-eabi-gdb.exe" : @"gdb.exe";
            m_gdbProcess.StartInfo.WorkingDirectory = m_launchInfo.WorkingDirectory;
            // The program path is wrapped in quotes so that a path with spaces stays one argument.
            m_gdbProcess.StartInfo.Arguments = @"--interpreter=mi " + $"\"{m_launchInfo.exe}\"";
            m_gdbProcess.StartInfo.UseShellExecute = false;
            m_gdbProcess.StartInfo.RedirectStandardInput = true;
            m_gdbProcess.StartInfo.RedirectStandardOutput = true;
            m_gdbProcess.StartInfo.RedirectStandardError = true;
            m_gdbProcess.StartInfo.CreateNoWindow = true;

            if (!m_gdbProcess.Start())
            {
                PrintfModule.PrintFormatToStringThen<Unit, Unit>(new GdbCommands.MessageRaiser(), new PrintfFormat<Unit, Unit, string, Unit, Unit>("GDB process failed to start"));
            }

            var dirname = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            try
            {
                // The first existing ctrlc helper is used: either beside the assembly or in one of
                // three build output folders three levels up. ListModule.Find throws when none
                // exists, and the catch turns that into an empty path, which ExecBreak treats as
                // no helper.
                m_ctrlcExe = ListModule.Find(new GdbCommands.FileExistsPredicate(), FSharpList<string>.Cons(dirname + @"\ctrlc.exe",
                    FSharpList<string>.Cons(dirname+@"\..\..\..\ctrlc\Win32_Release\ctrlc.exe",
                    FSharpList<string>.Cons(dirname+@"\..\..\..\ctrlc\Win32_ReleaseG\ctrlc.exe",
                      FSharpList<string>.Cons(dirname+@"\..\..\..\ctrlc\Win32_Debug\ctrlc.exe", FSharpList<string>.Empty)))));
            }
            catch (System.Exception)
            {
                m_ctrlcExe = "";
            }

            m_selectedFrame = 0;

            m_isStopped = true;
            // Starts at zero with no practical upper bound, so WaitForInterrupt blocks until
            // Interrupted releases a count or its timeout passes. Releases that no wait consumed
            // stay counted.
            m_interruptSem = new Semaphore(0, int.MaxValue);

            m_outputReader = new GDBOutputReader(m_gdbProcess);

            // IsConnected stays false until Connect, so ExecInterrupt does nothing before then.
            IsConnected = false;
            // The initial prompt is read here, synchronously, before the background worker takes
            // over the output stream.
            m_outputReader.WaitForPrompt();//flush the gdb prompt
            m_outputReader.worker.RunWorkerAsync();
        }

        public Process Process
        {
            get
            {
                return this.m_gdbProcess;
            }
        }

        public void Connect()
        {
            IsConnected = true;

            if (m_launchInfo.SoLibPath.Length > 0)
            {
                //set source pathes
                this.ExecuteCommand(@"set solib-search-path " + m_launchInfo.SoLibPath);
            }
            else
            {
                //nothing todo
            }

            if (m_launchInfo.isDeviceTarget)
            {
                System.Threading.Thread.Sleep(1000);
                //connect to remote target
                ExecuteCommand(@"set remotetimeout " + m_launchInfo.ConnectionTimeout.ToString());
                ExecuteCommand(@"set target-wide-charset UTF-16");
                // Gives the connect three times the remote timeout plus one second, in
                // milliseconds. For example, a ConnectionTimeout of 5 gives (5 + 1) * 1000 * 3 =
                // 18000 ms.
                int timeout = (((int)m_launchInfo.ConnectionTimeout + 1) * 1000) * 3;
                this.ExecuteCommandWithTimeout(@"target remote " + m_launchInfo.RemoteTarget, Microsoft.FSharp.Core.FSharpOption<int>.Some(timeout));
                // Once connected, the remote timeout drops back to 10 for the rest of the session.
                ExecuteCommand(@"set remotetimeout 10");
            }
            else
            {
                //nothing todo
            }
        }

        public void Terminate()
        {
            // Takes the same lock as ExecuteCommandWithTimeout, so exiting waits for any command
            // still in flight.
            System.Threading.Monitor.Enter(this);
            try
            {
                GdbCommands.ExitGdb(this, null);
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }

        }
        public void Kill()
        {
            IsConnected = false;
            try
            {
                // The reader is marked completed and its worker cancelled before GDB is killed.
                // Every exception here, including one from a process that exits in between, is
                // caught and dropped, so Kill does not throw.
                m_outputReader.completed = true;
                m_outputReader.worker.CancelAsync();

                if (!m_gdbProcess.HasExited)
                {
                    m_gdbProcess.Kill();
                }
            }
            catch (System.Exception e)
            {

            }
        }
        public MIAst.ResultRecord ExecuteCommand(string command)
        {
            return ExecuteCommandWithTimeout(command, null);
        }
        public MIAst.ResultRecord ExecuteCommandWithTimeout(string command, FSharpOption<int> optionalTimeout)
        {
            // A command without its own timeout gets 10000 ms; Connect is one caller that passes a
            // longer one for target remote.
            int timeout = 10000;
            if (optionalTimeout != null)
            {
                timeout = optionalTimeout.Value;
            }
            //do not send command if in multiple thread
            System.Threading.Monitor.Enter(this);
            try
            {
                return GdbCommands.ExecuteWithTimeout(this, command, timeout, null);
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
        }
        public MIAst.ResultRecord InterruptAndExecuteCommand(string command)
        {
            // While the target runs, GDB is interrupted, the command runs, and -exec-continue
            // resumes execution and clears m_isStopped again. When the target is already stopped
            // the command runs directly and nothing is resumed.
            if(!m_isStopped)
            {
                this.ExecInterrupt();
                var ret = ExecuteCommandWithTimeout(command,null);
                this.ExecContinue();
                return ret;
            }
            else
            {
                return ExecuteCommandWithTimeout(command, null);
            }
            
        }
        public void SendCommand(string command)
        {
            //do not send command if in multiple thread
            System.IO.TextWriter writer = this.m_gdbProcess.StandardInput;
            // Locks the input writer, not the session, so this does not wait behind a command that
            // holds the session lock.
            System.Threading.Monitor.Enter(writer);
            try
            {
                GdbCommands.WriteCommand(this, command, null);
              
            }
            finally
            {
                System.Threading.Monitor.Exit(writer);
            }
        }
        public MIAst.OutOfBandRecord WaitForNextOBRecord(int timeout)
        {
            var record = this.m_outputReader.GetNextOBRecord(timeout);
            // A null from the reader becomes a NullObRecord tagged "timeout", so callers always
            // get a record rather than null.
            return record != null ? record.Value : MIAst.OutOfBandRecord.NewNullObRecord("timeout");
        }

        public MIAst.ResultRecord BreakInsert(string file, uint line)
        {
            var command = @"-break-insert -f " + "\"" + Path.GetFileName(file) + ":" + line.ToString() + "\"";
            return InterruptAndExecuteCommand(command);
        }
        public MIAst.ResultRecord BreakDelete(string number)
        {
            var command = @"-break-delete " + number;
            return InterruptAndExecuteCommand(command);
        }
        public string[] DataReadMemory(uint address, uint size)
        {
            // Asks for hex output, word size 1, and one row of size columns. For example, address
            // 4096 with size 4 gives "-data-read-memory 4096 x 1 1 4", which is 4 bytes in one
            // row.
            var command = @"-data-read-memory " + address.ToString() + @" x 1 1 " + size.ToString();
            var res = ExecuteCommandWithTimeout(command, null);
            FSharpList<MIAst.Value> list;
            if (res is MIAst.ResultRecord.Done done)
            {
                if(done.item.ContainsKey("memory"))
                {
                    // The first row's "data" list holds the byte strings; a non-Done result or a
                    // missing "memory" entry gives an empty array.
                    list = done.item["memory"].List.Head["data"].List;
                }
                else
                {
                    list = FSharpList<MIAst.Value>.Empty;
                }
                
            }
            else
            {
                list = FSharpList<MIAst.Value>.Empty;
            }
             
            int count = list.Length;
            return SeqModule.ToArray<string>(new GdbCommands.ValueStringEnumerable(list, count, 0, null, 0, null));
        }
        /// <summary>
        /// this commands gets all variables that are initalized in function context (and not as a function argument)
        /// </summary>
        /// <returns></returns>
        public FSharpList<MIAst.Value> StackListLocals()
        {
            // The 1 asks GDB for values as well. The listing covers the currently selected frame,
            // so StackSelectFrame must run first.
            var command = @"-stack-list-locals 1";
            var _res = this.ExecuteCommandWithTimeout(command, null);
            if(_res is MIAst.ResultRecord.Done done)
            {
                if(done.item.ContainsKey("locals"))
                {
                    return done.item["locals"].List;
                }
            }
            return FSharpList<MIAst.Value>.Empty;
        }
        /// <summary>
        /// The frames of -stack-list-frames from lowFrame to highFrame, or to the outermost frame
        /// when highFrame is None, of the given thread, or of the selected thread when it is 0.
        /// </summary>
        public FSharpList<MIAst.Value> StackListFrames(int lowFrame, FSharpOption<int> highFrame, int threadId, FSharpOption<int> optionalTimeout)
        {
            // With no high frame the upper bound is int.MaxValue: thread 3, low 0 and no high give
            // "-stack-list-frames --thread 3 0 2147483647".
            var command = @"-stack-list-frames" + (threadId != 0 ? " --thread " + threadId.ToString() : "")
                + " " + lowFrame.ToString() + " " + (highFrame != null ? highFrame.Value.ToString() : int.MaxValue.ToString());
            var res = this.ExecuteCommandWithTimeout(command, optionalTimeout);
            if (res is MIAst.ResultRecord.Done done && done.item.ContainsKey("stack"))
            {
                // The frames come back as the repeated "frame" entries under "stack"; any other
                // result gives an empty list.
                return done.item["stack"]["frame"].Multi;
            }
            return FSharpList<MIAst.Value>.Empty;
        }
        public FSharpMap<string, MIAst.Value> StackInfoFrame()
        {
            var command = @"-stack-info-frame";
            var res = this.ExecuteCommandWithTimeout(command, null);
            // Returns an empty map when the command fails or reports no frame.
            if (res is MIAst.ResultRecord.Done done)
            {
                if (done.item.ContainsKey("frame"))
                {
                    return done.item["frame"].Map;
                }
            }
            return MapModule.Empty<string, MIAst.Value>();
        }
        /// <summary>
        /// this commands gets all variables that are initalized as a function argument in a function context
        /// </summary>
        /// <returns></returns>
        public FSharpList<MIAst.Value> StackListArguments(int level)
        {
            // Low and high are the same level, so only that one frame's arguments are listed, with
            // values; level 2 gives "-stack-list-arguments 1 2 2".
            var command = @"-stack-list-arguments 1 " + level.ToString() + " " + level.ToString();
            var res = this.ExecuteCommandWithTimeout(command, null);
            if (res is MIAst.ResultRecord.Done done)
            {
                if (done.item.ContainsKey("stack-args"))
                {
                    return done.item["stack-args"]["frame"]["args"].List;
                }
            }
            return FSharpList<MIAst.Value>.Empty;
        }
        public int StackInfoDepth()
        {
            var command = @"-stack-info-depth";
            var res = this.ExecuteCommandWithTimeout(command, null);
            if (res is MIAst.ResultRecord.Done done)
            {
                if (done.item.ContainsKey("depth"))
                {
                    return LanguagePrimitives.ParseInt32(done.item["depth"].String);
                }
            }
            // Falls back to a depth of 1 when GDB does not report one.
            return 1;
        }
        public void StackSelectFrame(int frame)
        {
            // Skips the command when the level equals m_selectedFrame, which is updated after the
            // command whatever its result.
            if (frame != m_selectedFrame)
            {
                var command = @"-stack-select-frame " + frame.ToString();
                ExecuteCommandWithTimeout(command, null);
                m_selectedFrame = frame;
            }
        }
        public void ExecRun()
        {
            // Cleared before the command so that ExecInterrupt and InterruptAndExecuteCommand
            // treat the target as running from now on. After construction, only Stopped sets it
            // back.
            m_isStopped = false;
            var command = @"-exec-run";
            this.ExecuteCommandWithTimeout(command, null);
        }
        public void ExecInterrupt()
        {
            if (IsConnected && !m_isStopped) //send Interrupt only if running
            {
                ExecBreak();
                this.WaitForInterrupt();
            }
            else
            {
                //do nothing
            }
        }
        public void ExecBreak()
        {
            // The ctrlc helper gets GDB's process id and is awaited. If none was found or it fails
            // to start, this returns without waiting.
            var ctrlcProc = new Process();
            ctrlcProc.StartInfo.FileName = m_ctrlcExe;
            ctrlcProc.StartInfo.Arguments = m_gdbProcess.Id.ToString();
            ctrlcProc.StartInfo.UseShellExecute = false;
            ctrlcProc.StartInfo.CreateNoWindow = true;
            if (m_ctrlcExe.Length > 0 && ctrlcProc.Start())
            {
                ctrlcProc.WaitForExit();
                ctrlcProc.Dispose();
                return;
            }
            else
            {/*Do nothing*/}
        }
        public void WaitForInterrupt()
        {
            // Returns after a release or after 1000 ms, whichever comes first. The result is
            // ignored, so callers go on even if no interrupt was seen.
            this.m_interruptSem.WaitOne(1000);
        }
        public void Interrupted()
        {
            // Each call adds one count, which lets one pending or later WaitForInterrupt return at
            // once.
            this.m_interruptSem.Release();
        }
        public void Stopped()
        {
            this.m_isStopped = true;
            // GDB selects frame 0 at every stop.
            this.m_selectedFrame = 0;
        }
        public bool IsStopped()
        {
            return m_isStopped;
        }
        public void ExecContinue()
        {
            m_isStopped = false;
            var command = @"-exec-continue";
            this.ExecuteCommandWithTimeout(command, null);
        }
        public void ExecStep()
        {
            m_isStopped = false;
            var command = @"-exec-step";
            this.ExecuteCommandWithTimeout(command, null);
        }
        public void ExecNext()
        {
            m_isStopped = false;
            var command = @"-exec-next";
            this.ExecuteCommandWithTimeout(command, null);
        }
        /// <summary>
        /// Runs the rest of the innermost function; the step ends with its function-finished stop.
        /// </summary>
        public MIAst.ResultRecord ExecFinish()
        {
            // Cleared because the finish resumes the target until the function returns.
            m_isStopped = false;
            //this function always operate on frame 0
            this.StackSelectFrame(0);
            return this.ExecuteCommandWithTimeout(@"-exec-finish", null);
        }
        /// <summary>
        /// GDB pops frame 0 at once, and the program stays stopped.
        /// </summary>
        public MIAst.ResultRecord ExecReturn()
        {
            //this function always operate on frame 0
            this.StackSelectFrame(0);
            return this.ExecuteCommandWithTimeout(@"-exec-return", null);
        }
        internal FSharpMap<string, MIAst.Value> NullVarObject(string expression)
        {
            // Builds a placeholder var object with the expression as name, no children, and
            // "Invalid Expression" as both value and type. Callers can then show a failed
            // expression like any other.
            return MapModule.Empty<string, MIAst.Value>().Add("name", MIAst.Value.NewConst(expression))
                                                                   .Add("numchild",MIAst.Value.NewConst("0"))
                                                                   .Add("value", MIAst.Value.NewConst("Invalid Expression"))
                                                                   .Add("type", MIAst.Value.NewConst("Invalid Expression"));
        }
        public FSharpMap<string, MIAst.Value> VarCreate(string name, string frameAddr, string expression)
        {
            // The parts are joined with single spaces and not quoted. A failed command, or a
            // result without "name", returns the placeholder from NullVarObject.
            var command = @"-var-create " + name + @" " + frameAddr + @" " + expression;
            var _res = ExecuteCommandWithTimeout(command, null);
            FSharpMap<string, MIAst.Value> result;
            if(_res is MIAst.ResultRecord.Done done)
            {
                result = done.item;
            }
            else
            {
                result = this.NullVarObject(expression);
            }
            if(!result.ContainsKey("name"))
            {
                return this.NullVarObject(expression);
            }
            return result;
        }
        public void VarDelete(string name)
        {
            var command = @"-var-delete " + name;
            ExecuteCommandWithTimeout(command, null);
        }
        public FSharpList<MIAst.Value> VarListChildren(string name)
        {
            var command = @"-var-list-children " + name;
            var _res = ExecuteCommandWithTimeout(command, null);
            if(_res is MIAst.ResultRecord.Done done && done.item.ContainsKey("children"))
            {
                // Children are the repeated "child" entries; a result without "children" gives an
                // empty list.
                return done.item["children"]["child"].Multi;
            }
            return FSharpList<MIAst.Value>.Empty;
        }
        public string VarEvaluateExpression(string name)
        {
            var command = @"-var-evaluate-expression " + name;
            var _res = ExecuteCommandWithTimeout(command, null);
            // "No value" means GDB answered without a value, while "VarEvaluateExpression failed"
            // means the result was not Done. VarInfoPathExpression and DataEvaluateExpression
            // follow the same pattern with their own strings.
            if(_res is MIAst.ResultRecord.Done done)
            {
                if (done.item.ContainsKey("value"))
                {
                    return done.item["value"].String;
                }
                else
                {
                    return "No value";
                }
            }
            return "VarEvaluateExpression failed";
        }
        public string VarInfoPathExpression(string name)
        {
            var command = @"-var-info-path-expression " + name;
            var _res = ExecuteCommandWithTimeout(command, null);
            if (_res is MIAst.ResultRecord.Done done)
            {
                if (done.item.ContainsKey("path_expr"))
                {                    
                    return done.item["path_expr"].String;
                }
                return "No path_expr";
            }
            return "VarInfoPathExpression failed";
        }
        public string DataEvaluateExpression(string expr)
        {
            var command = @"-data-evaluate-expression " + expr;
            var _res = ExecuteCommandWithTimeout(command, null);
            if (_res is MIAst.ResultRecord.Done done)
            {
                if (done.item.ContainsKey("value"))
                {
                    return done.item["value"].String;
                }
                return "No value";
            }
            return "DataEvaluateExpression failed";
        }
        public FSharpList<string> DataListRegisterNames()
        {
            var command = @"-data-list-register-names";
            var _res = ExecuteCommandWithTimeout(command,null);
            if(_res is MIAst.ResultRecord.Done done)
            {
                // Names are mapped to strings and empty ones are dropped. A Done result without
                // "register-names" throws from the map indexer.
                return ListModule.Filter<string>(new GdbCommands.NonEmptyStringPredicate(), ListModule.Map<MIAst.Value,string>(new GdbCommands.ValueStringSelector(),done.item["register-names"].List));
            }
            return FSharpList<string>.Empty;
        }
        public FSharpList<string> DataListRegisterValues()
        {
            // The r format asks for raw values. This list is not filtered, and RegisterList pairs
            // it by position with the names list.
            var command = @"-data-list-register-values r";
            var _res = ExecuteCommandWithTimeout(command, null);
            if (_res is MIAst.ResultRecord.Done done)
            {
                return ListModule.Map<MIAst.Value, string>(new GdbCommands.ValueContentSelector(), done.item["register-values"].List);
            }
            return FSharpList<string>.Empty;
        }
        internal LaunchInfo m_launchInfo;
        /// <summary>
        /// The GDB process; its standard input writer is also the lock object for SendCommand.
        /// </summary>
        internal Process m_gdbProcess;
        /// <summary>
        /// Empty when no ctrlc helper was found, which turns ExecBreak into a no-op.
        /// </summary>
        internal string m_ctrlcExe;
        internal int m_selectedFrame;//this flag is used to avoid unnecessary StackSelectFrame command
        internal bool m_isStopped;// set to be true only if we detect gdb has stopped through reading GDB output
        /// <summary>
        /// Counts interrupt notifications: Interrupted releases them and WaitForInterrupt consumes
        /// them.
        /// </summary>
        internal Semaphore m_interruptSem;
        internal GDBOutputReader m_outputReader;
        /// <summary>
        /// False until Connect and again after Kill; ExecInterrupt sends nothing while it is false.
        /// </summary>
        internal bool IsConnected;
    }
}
