/*
 * Presents the registers of one frame as a variable named "CPU", whose children are built by
 * CpuRegisterFactory from the register names and values GDB reports. The children are fetched on
 * the first read of children and cached in _children, so later reads show the values from that
 * first fetch. Fetching selects the frame's level in GDB first, so that the values belong to this
 * frame. Setters drop assigned values.
 */
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AdapterSupport;
#nullable enable
namespace GDBAdapter
{
    public class RegisterList : VariableInformation
    {
        internal VariableInformation[] GetRegisters()
        {
            // Reads "level" straight from the frame tuple, so a tuple without it throws
            // KeyNotFoundException here, unlike FrameContext.Level, which defaults to 0.
            session.StackSelectFrame(LanguagePrimitives.ParseInt32(frameContext.frame["level"].String));
            // Map2 pairs names and values by position and throws ArgumentException when the two
            // lists differ in length.
            return ArrayModule.OfList(ListModule.Map2<string, string, VariableInformation>(new RegisterInformationFactories.CpuRegisterFactory(), session.DataListRegisterNames(), session.DataListRegisterValues()));
        }
        void System.IDisposable.Dispose()
        {
            System.GC.SuppressFinalize(this);
        }
        public RegisterList(GDBSession session, FrameContext frameContext)
        {
            this.session = session;
            this.frameContext = frameContext;
        }
        VariableInformation[] VariableInformation.children
        {
            get
            {
                // null marks "not fetched yet"; an empty array from GetRegisters is cached and
                // never refetched.
                if (this._children == null)
                {
                    this._children = this.GetRegisters();
                }
                return this._children;
            }
        }
        uint VariableInformation.m_address
        {
            get
            {
                return 0U;
            }
        }
        uint VariableInformation.m_dwBaseType
        {
            get
            {
                return 16U;
            }
        }
        uint VariableInformation.m_dwIndirectionLevel
        {
            get
            {
                return 0U;
            }
            set
            {
            }
        }
        bool VariableInformation.m_fFrameRelative
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
        bool VariableInformation.m_fUserDefinedType
        {
            get
            {
                return false;
            }
            set
            {
            }
        }
        string VariableInformation.m_name
        {
            get
            {
                return "CPU";
            }
        }
        string VariableInformation.m_typeName
        {
            get
            {
                return "";
            }
        }
        string VariableInformation.m_value
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        [DefaultValue]
        public VariableInformation[] _children;
        internal GDBSession session;

        internal FrameContext frameContext;
    }
}
