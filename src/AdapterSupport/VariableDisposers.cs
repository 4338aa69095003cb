using System;
using Microsoft.FSharp.Core;
using GDBAdapter;

namespace AdapterSupport
{
    internal static class VariableDisposers
    {
        internal class VariableInformationDisposer : FSharpFunc<VariableInformation, Unit>
        {
            internal VariableInformationDisposer()
            {
            }

            /// <summary>
            /// Both disposers call the Dispose that every VariableInformation has as an IDisposable.
            /// </summary>
            public override Unit Invoke(VariableInformation x)
            {
                x.Dispose();
                return null;
            }
        }

        internal class VariableInformationCloser : FSharpFunc<VariableInformation, Unit>
        {
            internal VariableInformationCloser()
            {
            }

            public override Unit Invoke(VariableInformation x)
            {
                x.Dispose();
                return null;
            }
        }
    }
}
