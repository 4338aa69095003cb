/*
 * Drives a debugged program through a GDB session and turns GDB's asynchronous records into engine
 * callbacks. The constructor launches GDB and seeds one entry module and one entry thread, and
 * commands such as break, continue, step and breakpoint changes go straight to the session.
 * WaitForAndDispatchDebugEvent takes one out-of-band record per call and routes stop records by
 * reason to handlers. Those handlers refresh the thread's frames through UpdateContext before they
 * raise the callback. Only one thread is modelled, so thread and address queries answer with the
 * entry thread or the entry module.
 */
using System.Runtime.InteropServices;

namespace GDBAdapter
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.IO;
	using System.Threading;
	using System.Linq;
	using Microsoft.FSharp.Core;
	using Microsoft.FSharp.Collections;
	using Microsoft.VisualStudio.Debugger.Interop;

	// Represents a process being debugged.

	[Serializable()]
	public class DebuggedProcess
	{
		internal LaunchInfo launchInfo;
		internal IEngineCallback _callback;
		/// <summary>
		/// Set by ResumeFromLaunch and ResumeEventPump and cleared by Terminate; it is read through
		/// IsPumpingDebugEvents.
		/// </summary>
		internal bool _isPumpingDebugEvents;
		/// <summary>
		/// Managed id of the thread that constructed this object.
		/// </summary>
		internal int _pollThreadId;
		internal GDBSession _gdbSession;
		/// <summary>
		/// Stands for the launched executable, with zero base and size and load order 1;
		/// ResolveAddress returns it for any address.
		/// </summary>
		internal DebuggedModule _entryModule;
		/// <summary>
		/// The only thread modelled; UpdateContext replaces its frames on each reported stop.
		/// </summary>
		internal DebuggedThread _entryThread;
		internal List<DebuggedModule> _moduleList;
		internal bool disposed;
		/// <summary>
		/// Set by Break, so that the SIGINT stop that follows is reported as an async break and is
		/// not passed to the session's Interrupted.
		/// </summary>
		internal bool _asyncBreakRequested;
		/// <summary>
		/// Maps the breakpoint number string that GDB returns to the client object given to
		/// SetBreakpoint.
		/// </summary>
		internal System.Collections.Generic.Dictionary<string, object> _bkpts;

		/// <summary>
		/// GDB is launched here, so Id, Name and IsStopped depend on the session created in this
		/// constructor.
		/// </summary>
		public DebuggedProcess(IEngineCallback callback, LaunchInfo launchInfo)
		{
			this.launchInfo = launchInfo;
			// Bind GDB to this debugged process
			_callback = callback;
			_isPumpingDebugEvents = false;
			_pollThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			// Setup and start GDB
			_gdbSession = GDBLauncher.Launch(this.launchInfo);
			_entryModule = new DebuggedModule(0, 0, this.launchInfo.exe, 1);
			_entryThread = new DebuggedThread() { _process = this };
			_moduleList = new List<DebuggedModule>();
			_moduleList.Add(_entryModule);
			disposed = false;
			_asyncBreakRequested = false;
			_bkpts = new Dictionary<string,Object>();
		}	// Constructor

		/// <summary>
		/// Dispose and Close both go through cleanup, which terminates the session only on its
		/// first call.
		/// </summary>
		public void Dispose()
		{
			cleanup();
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Id and Name come from the session's m_gdbProcess object.
		/// </summary>
		public int Id { get { return _gdbSession.m_gdbProcess.Id; } }
		public string Name { get { return _gdbSession.m_gdbProcess.ProcessName; } }
		public bool IsPumpingDebugEvents { get { return _isPumpingDebugEvents; } }
		public bool IsStopped { get { return _gdbSession.IsStopped();  } }
		public int PollThreadId { get { return _pollThreadId; } }
		public GDBSession Session { get { return _gdbSession; } }

		public void Close()
		{
			cleanup();
		}	// Close()

		// Tell the GDB that the debugged process should pause.

		public void Break()
		{
			// The flag is set before the interrupt is sent, so that OnSignalReceived finds it when
			// the SIGINT stop arrives.
			_asyncBreakRequested = true;
			_gdbSession.ExecBreak();
		}	// Break

		// Tell the GDB that the debugged process should continue.

		public void Continue<TThread>(TThread thread)
		{
			// The thread argument is not used, and the whole program resumes.
			_gdbSession.ExecContinue();
		}	// Continue

		// Detach from the debuggee process (terminate for now).

		public void Detach()
		{
			// Detaching ends the session through Terminate, which also raises OnProgramDestroy.
			Terminate();
		}	// Detach

		public void DoStackWalk(DebuggedThread thread)
		{
		}	// DoStackWalk

		// tell the debugger to start running the program.

		public void Execute(DebuggedThread thread)
		{
			_gdbSession.ExecContinue();
		}	// Execute()

		public uint[] GetAddressesForSourceLocation(string moduleName, string documentName, uint dwStartLine, uint dwStartCol)
		{
			uint[] addresses = new uint[1];
			addresses[0] = 0;
			return addresses;
		} // GetAddressesForSourceLocation
		
		public VariableInformation[] GetFunctionArguments(FrameContext frameContext)
		{
			return frameContext.args;
		}

		public VariableInformation[] GetFunctionLocals(FrameContext frameContext)
		{
			return frameContext.locals;
		}

		public VariableInformation GetRegisterList(FrameContext frameContext)
		{
			return new RegisterList(_gdbSession, frameContext);
		}


		/// <summary>
		/// ToArray returns a snapshot, so later loads and unloads do not change an array already
		/// handed out.
		/// </summary>
		public DebuggedModule[] GetModules()
		{
			return _moduleList.ToArray();
		}	// GetModules

		public string[] ReadMemory(uint startAddress, uint byteCount)
		{
			return _gdbSession.DataReadMemory(startAddress, byteCount);
		}	// ReadMemory

		/// <summary>
		/// Prefers GDB's fullname field. Otherwise it uses the file field, which is made absolute
		/// only when it names an existing file relative to the current directory. An empty string
		/// means no source is known.
		/// </summary>
		internal string GetFileName(FrameContext frameContext)
		{
			if (frameContext.frame.ContainsKey("fullname"))
				return frameContext.frame["fullname"].String;
			if (frameContext.frame.ContainsKey("file"))
			{
				string srcname = frameContext.frame["file"].String;
				if (File.Exists(srcname)) return Path.GetFullPath(srcname);
				return srcname;
			}
			return "";
		}

		/// <summary>
		/// When no file name is known, it returns false and leaves every ref argument unchanged.
		/// Otherwise a missing func gives an empty name and a missing line gives 0.
		/// </summary>
		public bool GetSourceInformation(FrameContext frameContext, ref string documentName, ref string functionName, ref uint dwLine, ref uint numParameters, ref uint numLocals)
		{
			string filename = GetFileName(frameContext);
			
			if (filename.Length > 0)
			{
				documentName = filename;
				functionName = frameContext.frame.ContainsKey("func") ? frameContext.frame["func"].String : "";
				dwLine = frameContext.frame.ContainsKey("line") ? LanguagePrimitives.ParseUInt32(frameContext.frame["line"].String) : 0;
				numParameters = (uint)frameContext.args.Length;
				numLocals = (uint)frameContext.locals.Length;
				return true;
			}
			return false;
		}	// GetSourceInformation


		/// <summary>
		/// The handle is not used; the entry thread's top frame is returned.
		/// </summary>
		public FrameContext GetThreadContext(IntPtr hThread)
		{
			return _entryThread.Context;
		}

		public DebuggedThread[] GetThreads()
		{
			DebuggedThread[] threads = new DebuggedThread[1];
			threads[0] = _entryThread;
			return threads;
		}	// GetThreads

		public DebuggedModule ResolveAddress(uint address)
		{
			return _entryModule;
		}	// ResolveAddress

		public void ResumeEventPump()
		{
			_isPumpingDebugEvents = true;

		}	// ResumeEventPump

		/// <summary>
		/// The callbacks are raised before the run or continue command, so the engine knows the
		/// module and thread before any stop record can arrive.
		/// </summary>
		public void ResumeFromLaunch()
		{
			// These represent events CDT expect that haven't been provided by the GDB
			_callback.OnModuleLoad(_entryModule);
			_callback.OnSymbolSearch(_entryModule, _entryModule.SymbolPath, 0);
			_callback.OnThreadStart(_entryThread);
			// Make only local targets break here. Note that this affects
			// the step into command from CDT ui.
			if (launchInfo.isDeviceTarget)
				_gdbSession.ExecContinue();
			else
				this._gdbSession.ExecRun();
			_isPumpingDebugEvents = true;

		}	// ResumeFromLaunch()

		/// <summary>
		/// An error reply writes only a trace line, and a done reply without a bkpt entry leaves
		/// the map unchanged. Dictionary.Add throws if GDB returns a number that is already in the
		/// map.
		/// </summary>
		public void SetBreakpoint(string file, uint line, System.Object client)
		{
			MIAst.ResultRecord bp = _gdbSession.BreakInsert(file, line);
			if (bp.Tag == MIAst.ResultRecord.tag_Done)
			{
				MIAst.ResultRecord.Done result = (MIAst.ResultRecord.Done)bp;
				Microsoft.FSharp.Collections.FSharpMap<string,MIAst.Value> bkpt = result.item;
				if (bkpt.ContainsKey("bkpt"))
				{
					// Index this breakpoint by the number returned from GDB
					this._bkpts.Add(bkpt["bkpt"]["number"].String, client);
				}
			}
			else
				Log.GDBTrace.Invoke("SetBreakpoint error" + bp.ToString());
		}	// SetBreakpoint

		/// <summary>
		/// The address is not used. The entry is found by reference equality on the client object.
		/// First throws when nothing matches, and that exception, like any other raised here, is
		/// caught and only traced.
		/// </summary>
		public void RemoveBreakpoint(uint address, System.Object client)
		{
			try
			{
				var entry = this._bkpts.First (e => e.Value == client);
				MIAst.ResultRecord result = _gdbSession.InterruptAndExecuteCommand("-break-delete " + entry.Key);
				if(result.Tag == MIAst.ResultRecord.tag_Done)
				{
					// The map entry is dropped only after GDB confirms the delete, so a failed
					// delete keeps the link from number to client.
					this._bkpts.Remove(entry.Key);
				}
				else
					Log.GDBTrace.Invoke("RemoveBreakpoint error" + result.ToString());
			}
			catch (Exception e)
			{
				Log.GDBTrace.Invoke("RemoveBreakpoint exception : " + e.Message);
			}
		}	// RemoveBreakpoint
			
		/// <summary>
		/// Each step only starts the step, and completion arrives later as an end-stepping-range
		/// stop, or a function-finished one for step out. A step out that GDB refuses, as in the
		/// outermost frame, ends where it began.
		/// </summary>
		public void Step(DebuggedThread thread, uint uStepKind, uint uStepUnit)
		{
			// The step unit is not used; the kind alone chooses step, next or finish.
			enum_STEPKIND stepKind = (enum_STEPKIND) uStepKind;
			switch (stepKind)
			{
				case enum_STEPKIND.STEP_INTO:
					this._gdbSession.ExecStep();
					break;
				case enum_STEPKIND.STEP_OVER:
					this._gdbSession.ExecNext();
					break;
				case enum_STEPKIND.STEP_OUT:
					MIAst.ResultRecord result = this._gdbSession.ExecFinish();
					if (result.Tag == MIAst.ResultRecord.tag_Error)
					{
						// The empty map stands in for the missing stop record; OnStepComplete
						// reads nothing from its argument.
						OnStepComplete(MapModule.Empty<string, MIAst.Value>());
					}
					break;
				default:
					// An unknown kind starts nothing, so no step completion follows it.
					Log.GDBTrace.Invoke("Unknown STEPKIND " + stepKind.ToString());
					break;
			}

		}	// Step

		public void Terminate()
		{
			// Pumping is switched off before the session ends; OnProgramDestroy is then raised
			// with 0.
			_isPumpingDebugEvents = false;
			_gdbSession.Terminate();
			_callback.OnProgramDestroy(0);
		}	// Terminate

		public void StackSelectFrame(FrameContext frame)
		{
			_gdbSession.StackSelectFrame(frame.level);
		}
		//--------------------------------------------------------------------
		// Asynchronous GDB notification handlers
		//--------------------------------------------------------------------

		internal void OnExited()
		{
			// Reports 0 as the exit code and kills the session. The exit path in
			// WaitForAndDispatchDebugEvent reads the real code instead.
			_callback.OnProcessExit(0);
			_gdbSession.Kill();
		}	// OnExited()

		internal VariableInformation[] GetVariables(FSharpList<MIAst.Value> varList)
		{
			// Each MI value is turned into a variable by a factory closure bound to this process,
			// and the cast expects every result to be a VariableInformation.
			var vars = varList.Select(new AdapterSupport.ClosureFactories.NamedVariableFactory { @this = this }.Invoke);
			return vars.Cast<VariableInformation>().ToArray();
		}	// GetVariables()

		internal VariableInformation[] GetVariablesFromNames(FSharpList<MIAst.Value> varList)
		{
			var vars = varList.Select(new AdapterSupport.ClosureFactories.VariableObjectFactory { @this = this }.Invoke);
			return vars.Cast<VariableInformation>().ToArray();
		}	// GetVariablesFromNames

		internal void UpdateContext()
		{
			// Lists the frames of the current thread from GDB and wraps each one with the entry
			// thread. The thread frees its old frames when it takes the new ones. Frame 0 is then
			// selected again, so that later frame commands start from the innermost frame.
			FrameContext[] frames = _gdbSession.StackListFrames(0, null, 0, null).Select(x => new FrameContext(_gdbSession, _entryThread, x)).ToArray();
			_entryThread.UpdateContext(frames);
			_gdbSession.StackSelectFrame(0);

		}	// UpdateContext

		internal void OnBreakpointHit(FSharpMap<string,MIAst.Value> result)
		{
			// A stop record without bkptno is ignored and leaves the program stopped.
			if (result.ContainsKey ("bkptno"))
			{
				if (_bkpts.ContainsKey(result["bkptno"].String))
				{
					System.Object bkpt = _bkpts[result["bkptno"].String];
					List<object> bkpts = new List<object>();
					bkpts.Add(bkpt);
					ReadOnlyCollection<object> breakPointSet = new ReadOnlyCollection<object>(bkpts);
					// Frames are refreshed before the callback, so the engine sees the location
					// where the program stopped.
					UpdateContext();
					_callback.OnBreakpoint(_entryThread, breakPointSet, 0);
				}
				else
					_gdbSession.ExecContinue();
			}	// get bkptno
		}	// OnBreakpointHit

		internal void OnStepComplete(FSharpMap<string,MIAst.Value> result)
		{
			// A refused step out reaches this method without a stop record, so the stopped flag is
			// set here as well.
			_gdbSession.Stopped();
			UpdateContext();
			_callback.OnStepComplete(_entryThread);
		}	// OnStepComplete

		/// <summary>
		/// Each field is added only if present. For example, addr 0x400 and func main give
		/// "Exception  at 0x400  Function:main", with double spaces that come from the fixed
		/// prefixes.
		/// </summary>
		internal string GetExceptionMessage(FSharpMap<string,MIAst.Value> frame)
		{
			string msg = "Exception ";
			msg += frame.ContainsKey("addr") ? (" at " + frame["addr"].String) : "";
			msg += frame.ContainsKey("func") ? ("  Function:" + frame["func"].String) : "";
			msg += frame.ContainsKey("file") ? (" File:" + frame["file"].String) : "";
			msg += frame.ContainsKey("line") ? (" Line:" + frame["line"].String) : "";
			return msg;
		}	// GetExceptionMessage

		internal void OnSignalReceived(FSharpMap<string,MIAst.Value> result)
		{
			// signal-name is read without a check, so a record that lacks it throws here.
			string msg = result["signal-name"].String;
			// handle the halt (SIGINT) case
			if (string.Equals(msg, "SIGINT"))
			{
				if(_asyncBreakRequested)
				{
					_asyncBreakRequested = false;
					// actions to ba taken after Async stop/break
					UpdateContext();
					_callback.OnAsyncBreakComplete(_entryThread);
				}
				else
				{
					// A SIGINT without a pending Break goes to the session, and nothing is
					// reported to the engine.
					this._gdbSession.Interrupted();
				}
			}
			else if (string.Equals(msg, "SIGABRT"))
			{
				UpdateContext();
				string exception = GetExceptionMessage(result["frame"].Map);
				_callback.OnException(_entryThread, exception, 1);
			}
			else if (string.Equals(msg, "SIGSEGV"))
			{
				UpdateContext();
				string exception = GetExceptionMessage(result["frame"].Map);
				// SIGABRT and SIGSEGV differ only in the last argument to OnException, 1 or 2.
				// Both read the frame field without a check.
				_callback.OnException(_entryThread, exception, 2);
			}
			else
			{
				// Any other signal is only traced; the program stays stopped and no callback is
				// raised.
				Log.GDBTrace.Invoke("Unexpected signal" + result.ToString());
			}

		}	// On SignalReceived

		internal void OnModuleLoaded(FSharpMap<string,MIAst.Value> result)
		{
			// Base and size are stored as 0, and the id string becomes the name. The load order is
			// the list count plus one, for example 2 for the first library after the entry module.
			DebuggedModule module = new DebuggedModule(0, 0, result["id"].String, (uint)(_moduleList.Count + 1));
			_moduleList.Add(module);
			_callback.OnModuleLoad(module);

		}	//OnModuleLoaded

		internal void OnModuleUnloaded(FSharpMap<string,MIAst.Value> result)
		{
			if (result.ContainsKey("id"))
			{
				// Modules are matched by name; when several share a name, Find and Remove act on
				// the first one.
				if (this._moduleList.FindIndex(d => d.Name == result["id"].String) >= 0)
				{
					DebuggedModule module = this._moduleList.Find(d => d.Name == result["id"].String);
					this._moduleList.Remove(module);
					_callback.OnModuleUnload(module);
				}
			}
		}	// OnModuleUnloaded

		public void WaitForAndDispatchDebugEvent(ResumeEventPumpFlags resumeEventPumpFlags)
		{
			// Handles one out-of-band record per call, passing 50 as the wait to the session, so
			// the caller must call again to keep pumping events.
			MIAst.OutOfBandRecord record = this._gdbSession.WaitForNextOBRecord(50);

			// print out the OB event for debugging
			PrintfFormat<FSharpFunc<MIAst.OutOfBandRecord, Unit>, TextWriter, Unit, Unit, MIAst.OutOfBandRecord> format = new PrintfFormat<FSharpFunc<MIAst.OutOfBandRecord, Unit>, TextWriter, Unit, Unit, MIAst.OutOfBandRecord>("%A");
			// Every record is written to standard output in F# %A form before dispatch.
			PrintfModule.PrintFormatLineToTextWriter(Console.Out, format).Invoke(record);
			switch (record.Tag)
			{
			// Stream output, error, thread-group and bracket records are read and dropped.
			case MIAst.OutOfBandRecord.tag_LSQUAREBRACKET:
				break;
			case MIAst.OutOfBandRecord.tag_PERCENT:
				break;
			case MIAst.OutOfBandRecord.tag_RSQUAREBRACKET:
				break;
			case MIAst.OutOfBandRecord.tag_Stopped:
				{
					MIAst.OutOfBandRecord.Stopped data = (MIAst.OutOfBandRecord.Stopped)record;
					FSharpMap<string,MIAst.Value> result = data.item;
					// A stopped record without a reason leaves the session's stopped flag
					// untouched.
					if (result.ContainsKey("reason"))
					{
						this._gdbSession.Stopped();
						string reason = result["reason"].String;
						// Both exit reasons take the same path; for example, exit-code "011"
						// reports 9.
						if (string.Equals(reason, "exited") || string.Equals(reason, "exited-normally"))
						{
							// GDB writes the exit code in octal and leaves it out when it is 0, after
							// which the GDB process is killed.
							_callback.OnProcessExit(result.ContainsKey("exit-code") ? Convert.ToUInt32(result["exit-code"].String, 8) : 0u);
							this._gdbSession.Kill();
						}
						else if (string.Equals(reason, "breakpoint-hit"))
						{
							OnBreakpointHit(result);
						}
						else if (string.Equals(reason, "end-stepping-range") || string.Equals(reason, "function-finished"))
						{
							OnStepComplete(result);
						}
						else if (string.Equals(reason, "signal-received"))
						{
							OnSignalReceived(result);
						}
					} // if got a reason
					break;
				} // Stopped
			case MIAst.OutOfBandRecord.tag_Error:
				break;
			case MIAst.OutOfBandRecord.tag_LogStreamOutput:
				break;
			case MIAst.OutOfBandRecord.tag_TargetStreamOutput:
				break;
			case MIAst.OutOfBandRecord.tag_ConsoleStreamOutput:
				break;
			case MIAst.OutOfBandRecord.tag_LibraryLoaded:
				{
					MIAst.OutOfBandRecord.LibraryLoaded data = (MIAst.OutOfBandRecord.LibraryLoaded)record;
					OnModuleLoaded(data.item);
					break;
				}
			case MIAst.OutOfBandRecord.tag_LibraryUnloaded:
				{
					MIAst.OutOfBandRecord.LibraryUnloaded data = (MIAst.OutOfBandRecord.LibraryUnloaded)record;
					OnModuleUnloaded(data.item);
					break;
				}
			case MIAst.OutOfBandRecord.tag_ThreadGroupAdded:
				break;
			case MIAst.OutOfBandRecord.tag_ThreadGroupRemoved:
				break;
			} // switch on OB type
		
		} // WaitForAndDispatchDebugEvent

		internal void cleanup()
		{
			// The disposed flag makes cleanup run once, so a second Close or Dispose does not
			// terminate the session again.
			if (!disposed)
			{
				disposed = true;
				// GDB leaves, and the program with it, unless it has gone already.
				_gdbSession.Terminate();
				return;
			}

		}	// cleanup
	}
}
