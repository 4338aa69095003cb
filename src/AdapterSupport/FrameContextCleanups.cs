using System;
using Microsoft.FSharp.Core;
using GDBAdapter;

namespace AdapterSupport
{
    internal static class FrameContextCleanups
    {
        /// <summary>
        /// Disposes of a stack frame's variables; finalization need not be performed
        /// </summary>
        internal class FrameContextCleaner : FSharpFunc<FrameContext, Unit>
        {
            internal FrameContextCleaner()
            {
            }

            public override Unit Invoke(FrameContext x)
            {
                // Cleanup runs here, so the finalizer is suppressed afterwards to keep it from
                // running a second time.
                x.cleanup();
                GC.SuppressFinalize(x);
                return null;
            }
        }
    }
}
