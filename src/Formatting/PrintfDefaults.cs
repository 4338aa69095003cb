/*
 * Holds shared static values for formatting code, each hidden from debugger views: the open
 * FSharpFunc type, invariant culture, a default PrintfInfo and a counter.
 */
namespace Formatting
{
    using Microsoft.FSharp.Core;
    using Microsoft.FSharp.Core.PrintfImpl;
    using System;
    using System.Diagnostics;
    using System.Globalization;

    internal static class PrintfDefaults
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly Type FunctionTypeDefinition = typeof(FSharpFunc<, >).GetGenericTypeDefinition();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly CultureInfo InvariantCulture = CultureInfo.InvariantCulture;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly PrintfInfo DefaultPrintfInfo = new PrintfInfo(false, null, false);
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int Counter = 0;
    }
}
