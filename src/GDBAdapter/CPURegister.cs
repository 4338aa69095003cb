/*
 * Presents one CPU register as a leaf VariableInformation. Its name and value come from the
 * constructor, and it reports no children, address 0 and a frame-relative flag. Every setter drops
 * the assigned value, and disposal does nothing beyond suppressing finalization.
 */
#nullable enable
namespace GDBAdapter
{
    public class CPURegister : VariableInformation
    {
        public CPURegister(string registerName, string registerValue)
        {
            this.registerName = registerName;
            this.registerValue = registerValue;
        }
        void System.IDisposable.Dispose()
        {
            System.GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Returns null rather than an empty array, so code that walks children has to check for
        /// null before iterating.
        /// </summary>
        VariableInformation[] VariableInformation.children
        {
            get
            {
                return null;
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
                return this.registerName;
            }
        }
        string VariableInformation.m_typeName
        {
            get
            {
                return "";
            }
        }
        /// <summary>
        /// The setter ignores writes, so editing a register through this object leaves both the
        /// shown value and the target unchanged.
        /// </summary>
        string VariableInformation.m_value
        {
            get
            {
                return this.registerValue;
            }
            set
            {
            }
        }

        internal string registerValue;

        internal string registerName;
    }
}
