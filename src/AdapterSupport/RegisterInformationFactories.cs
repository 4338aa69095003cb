using Microsoft.FSharp.Core;
using GDBAdapter;

namespace AdapterSupport
{
    internal static class RegisterInformationFactories
    {
        /// <summary>
        /// Creates the information on a CPU register from its name and value
        /// </summary>
        internal class CpuRegisterFactory : OptimizedClosures.FSharpFunc<string, string, VariableInformation>
        {
            internal CpuRegisterFactory()
            {
            }

            /// <summary>
            /// Pairs a register name with its value as reported by GDB; both are stored as strings.
            /// </summary>
            public override VariableInformation Invoke(string registerName, string registerValue)
            {
                return new CPURegister(registerName, registerValue);
            }
        }
    }
}
