using System;
using System.IO;
using Microsoft.FSharp.Core;

namespace AdapterSupport
{
    internal static class FileUtilities
    {
        internal class CommaJoiner : OptimizedClosures.FSharpFunc<string, string, string>
        {
            internal CommaJoiner()
            {
            }

            /// <summary>
            /// Used as a fold step: with "a" as the seed and "b" next, it yields "a,b"; a leading
            /// comma appears only if the seed is empty.
            /// </summary>
            public override string Invoke(string acc, string x)
            {
                return acc + "," + x;
            }
        }

        internal class PrimaryModuleFilter : FSharpFunc<string, bool>
        {
            public string primaryModule;

            internal PrimaryModuleFilter(string primaryModule)
            {
                this.primaryModule = primaryModule;
            }

            public override bool Invoke(string x)
            {
                // Keeps every name except the primary module, compared exactly and
                // case-sensitively.
                return !primaryModule.Equals(x);
            }
        }

        internal class FileBaseNameGetter : FSharpFunc<string, string>
        {
            internal FileBaseNameGetter()
            {
            }

            public override string Invoke(string file)
            {
                return Path.GetFileNameWithoutExtension(file);
            }
        }

        /// <summary>
        /// Lists the ELF images of a directory
        /// </summary>
        internal class ElfFileLister : FSharpFunc<string, string[]>
        {
            internal ElfFileLister()
            {
            }

            /// <summary>
            /// A missing directory gives an empty list instead of an exception, so callers can scan
            /// candidate paths freely.
            /// </summary>
            public override string[] Invoke(string dir)
            {
                if (Directory.Exists(dir))
                {
                    return Directory.GetFiles(dir, "*.elf");
                }
                return new string[0];
            }
        }

        internal class MessageThrower : FSharpFunc<string, Unit>
        {
            internal MessageThrower()
            {
            }

            public override Unit Invoke(string message)
            {
                throw new Exception(message);
            }
        }

        internal class FileExistsCheck : FSharpFunc<string, bool>
        {
            internal FileExistsCheck()
            {
            }

            public override bool Invoke(string x)
            {
                return File.Exists(x);
            }
        }

        internal class EnvironmentVariableExpander : FSharpFunc<string, string>
        {
            internal EnvironmentVariableExpander()
            {
            }

            public override string Invoke(string x)
            {
                // Unknown %VAR% references are left in the text unchanged.
                return Environment.ExpandEnvironmentVariables(x);
            }
        }
    }
}
