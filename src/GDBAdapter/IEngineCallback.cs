using System.Collections.ObjectModel;

namespace GDBAdapter
{
    /// <summary>
    /// The debug engine's side: DebuggedProcess reports each debug event through it. The engine
    /// implements it and hands it in.
    /// </summary>
    public interface IEngineCallback
    {
        void OnModuleLoad(DebuggedModule module);
        void OnModuleUnload(DebuggedModule module);
        void OnSymbolSearch(DebuggedModule module, string status, uint dwStatusFlags);
        void OnThreadStart(DebuggedThread thread);
        void OnBreakpoint(DebuggedThread thread, ReadOnlyCollection<object> clients, uint address);
        void OnStepComplete(DebuggedThread thread);
        void OnAsyncBreakComplete(DebuggedThread thread);
        void OnException(DebuggedThread thread, string message, uint code);
        void OnProcessExit(uint exitCode);
        void OnProgramDestroy(uint exitCode);
    }

    /// <summary>How the engine asks WaitForAndDispatchDebugEvent to pump.</summary>
    public enum ResumeEventPumpFlags
    {
        None = 0,
    }

    /// <summary>Switches the library's own debug output.</summary>
    internal static class Debugger
    {
        internal static bool debug = false;
    }
}
