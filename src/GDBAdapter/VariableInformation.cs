using System;

namespace GDBAdapter
{
    /// <summary>
    /// What the engine reads of a variable, a register or the register list; children is null for
    /// a leaf.
    /// </summary>
    public interface VariableInformation : IDisposable
    {
        VariableInformation[] children { get; }
        uint m_address { get; }
        uint m_dwBaseType { get; }
        uint m_dwIndirectionLevel { get; set; }
        bool m_fFrameRelative { get; set; }
        bool m_fUserDefinedType { get; set; }
        string m_name { get; }
        string m_typeName { get; }
        string m_value { get; set; }
    }
}
