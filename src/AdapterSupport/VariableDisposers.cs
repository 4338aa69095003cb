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
            /// Both disposers require every VariableInformation to implement IDisposable, or the
            /// cast throws.
            /// </summary>
            public override Unit Invoke(VariableInformation x)
            {
                ((IDisposable)x).Dispose();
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
                ((IDisposable)x).Dispose();
                return null;
            }
        }
    }
}
