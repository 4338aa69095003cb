// Stand-in for Microsoft.FSharp.Core.PrintfImpl.PrintfInfo, which is internal in every FSharp.Core:
// the one constructor that Formatting.PrintfDefaults calls, which holds nothing.
namespace Microsoft.FSharp.Core.PrintfImpl
{
    public sealed class PrintfInfo
    {
        public PrintfInfo(bool first, object second, bool third)
        {
        }
    }
}
