/*
 * Wraps one GDB machine-interface variable object and exposes it through VariableInformation. The
 * attribute map from variable creation is kept and read lazily. Type and value are computed on
 * first read and cached. Children come from a child-listing request that is skipped for large
 * counts and AECHAR strings. AECHAR values are read straight from process memory as UTF-16.
 * cleanup deletes the GDB-side object once, so the object should be disposed when no longer
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Collections;

namespace GDBAdapter
{
    /// <summary>
    /// Interface members are implemented explicitly, so callers reach them through a
    /// VariableInformation reference; the underscore fields hold their defaults and caches.
    /// </summary>
    [Serializable()]
    public class VariableObject : VariableInformation
    {
        /// <summary>
        /// When GDB reports more than 256 children, GetChildren returns an empty array without
        /// asking GDB for the list.
        /// </summary>
        private const int MAX_CHILDREN = 256;
        /// <summary>
        /// Counted in characters; the AECHAR memory read doubles it to bytes.
        /// </summary>
        private const uint MAX_STRING_SIZE = 200;

        /// <summary>
        /// GDB's own handle sits under "name" and is what later list, path, evaluate and delete
        /// requests take; indexing a missing key throws.
        /// </summary>
        internal FSharpMap<string, MIAst.Value> Attributes;
        internal DebuggedProcess debuggedProcess;

        internal uint _address = 0;
        internal uint _dwBaseType = 10;
        internal uint _dwIndirectionLevel = 0;
        internal bool _fFrameRelative = true;
        internal bool _fUserDefinedType = false;
        /// <summary>
        /// Holds the expression text as given, not GDB's handle name.
        /// </summary>
        internal string _name;
        /// <summary>
        /// An empty string means not yet computed; the m_typeName and m_value getters fill these
        /// and reuse them afterwards.
        /// </summary>
        internal string _typeName = String.Empty;
        internal string _value = String.Empty;
        /// <summary>
        /// Stays null until the children getter first fills it for a nonzero child count.
        /// </summary>
        public VariableInformation[] _children;

        /// <summary>
        /// Guards cleanup so the GDB object is deleted at most once.
        /// </summary>
        internal bool disposed = false;



        /// <summary>
        /// A missing "name" is only logged here; members that index "name" later will throw, while
        /// cleanup checks for it.
        /// </summary>
        public VariableObject(DebuggedProcess debuggedProcess, string frameAddr, string expression, FSharpMap<string, MIAst.Value> v)
        {
            this.debuggedProcess = debuggedProcess;
            this.Attributes = v;
            _name = expression;
        
            if (!v.ContainsKey("name"))
            {
                Debug.WriteLineIf(Debugger.debug, String.Format("no name"));
            }
        }


        /// <summary>
        /// The variable object that GDB creates, under a name of its own, for an expression in the
        /// selected frame.
        /// </summary>
        public VariableObject(DebuggedProcess debuggedProcess, string expression)
            : this(debuggedProcess, "*", expression, debuggedProcess._gdbSession.VarCreate("-", "*", expression))
        {
        }

        public void Dispose()
        {
            cleanup();
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// For example, numchild "300" exceeds 256 and yields an empty array. A missing numchild
        /// counts as not too many. Each returned child value is turned into a VariableInformation
        /// by the ExpressionVariableFactory bound to this object.
        /// </summary>
        internal VariableInformation[] GetChildren()
        {
            bool tooManyChildren;
            if (Attributes.ContainsKey("numchild"))
                tooManyChildren = Microsoft.FSharp.Core.LanguagePrimitives.ParseInt32(Attributes["numchild"].String) > MAX_CHILDREN;
            else
                tooManyChildren = false;

            IEnumerable<MIAst.Value> varListChildren = tooManyChildren || IsAECHARString()
                ? FSharpList<MIAst.Value>.Empty
                : debuggedProcess._gdbSession.VarListChildren(Attributes["name"].String);

            return varListChildren.Select(new AdapterSupport.ClosureFactories.ExpressionVariableFactory { @this = this }.Invoke).Cast<VariableInformation>().ToArray();
        }

        /// <summary>
        /// Reads m_typeName, which may fill the type cache. "AECHAR *" and "AECHAR [16]" match;
        /// "AECHAR", "AECHAR **" and "AECHAR [2][3]" do not.
        /// </summary>
        internal bool IsAECHARString()
        {
            return Regex.IsMatch(((VariableInformation)this).m_typeName, @"^\s*AECHAR\s*(\[[^\[\]]*\]|\*)\s*$");
        }
        void IDisposable.Dispose()
        {
            cleanup();
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// numchild is parsed on every read and throws if absent. For a count of 0, the field is
        /// returned as is, null if never filled. Once filled, the array is reused even if the count
        /// changes.
        /// </summary>
        VariableInformation[] VariableInformation.children
        {
            get
            {
                int numChildren = Microsoft.FSharp.Core.LanguagePrimitives.ParseInt32(Attributes["numchild"].String);
                if (numChildren != 0 && this._children == null)
                {
                    this._children = GetChildren();
                }
                return this._children;
            }
        }
        /// <summary>
        /// Parsed from the value text on each read, not cached. "0x1f &lt;sym&gt;" gives 31 from
        /// the hex group. "42" has no hex part and gives 42 from the decimal fallback. A missing
        /// value, or a number above the uint range, ends in the catch and gives 0.
        /// </summary>
        uint VariableInformation.m_address
        {
            get
            {
                uint address;
                try
                {
                    Match match = Regex.Match(Attributes["value"].String, @"\b0x([0-9a-fA-F]+)\b");
                    if (match.Success)
                    {
                        address = UInt32.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);
                    }
                    else
                    {
                        match = Regex.Match(Attributes["value"].String, @"\b([0-9]+)\b");
                        if (match.Success)
                        {
                            address = UInt32.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.Number);
                        }
                        else
                        {
                            address = 0;
                        }
                    }
                }
                catch (Exception)
                {
                    address = 0;
                }
                return address;
            }
        }
        uint VariableInformation.m_dwBaseType
        {
            get { return this._dwBaseType; }
        }
        uint VariableInformation.m_dwIndirectionLevel
        {
            get
            {
                return this._dwIndirectionLevel;
            }
            set
            {
                // We do not allow to change this property.
                Debug.Assert(false);
                return;
            }
        }
        bool VariableInformation.m_fFrameRelative
        {
            get { return this._fFrameRelative; }
            set {
                // We do not allow to change this property.
                Debug.Assert(false);
                return;
            }
        }
        bool VariableInformation.m_fUserDefinedType
        {
            get {
                return this._fUserDefinedType; 
            }
            set
            {
                // We do not allow to change this property.
                Debug.Assert(false);
                return;
            }
        }
        string VariableInformation.m_name
        {
            get
            {
                return this._name;
            }
        }
        /// <summary>
        /// If "type" is missing, the fallback text is cached, so GDB is not asked again.
        /// </summary>
        string VariableInformation.m_typeName
        {
            get
            {
                if (this._typeName.Length > 0)
                {
                    return this._typeName;
                }
                string type;
                try
                {
                    type = Attributes["type"].String;
                }
                catch (Exception)
                {
                    type = "No type Information";
                }
                this._typeName = type;
                return _typeName;
            }
        }
        /// <summary>
        /// Values are taken in one of three ways: AECHAR types are read from memory, a nonempty
        /// "value" attribute is used directly, and anything else is evaluated by GDB through its
        /// handle.
        /// </summary>
        string VariableInformation.m_value
        {
            get
            {
                if (this._value.Length > 0)
                {
                    return this._value;
                }
                string value;
                try
                {
                    if (Regex.IsMatch(((VariableInformation)this).m_typeName, @"^\s*AECHAR\s*(\[[^\[\]]*\]|\*)\s*$"))
                    {
                        // Yields a full expression for this object, which child handles alone are
                        // not, so it can be used in the address expression below.
                        string varExpr = this.debuggedProcess._gdbSession.VarInfoPathExpression(this.Attributes["name"].String);
                        // Takes the address of element 0 so that arrays and pointers both yield
                        // the first character's address; GDB may follow it with " <symbol>".
                        uint varAddr = Microsoft.FSharp.Core.LanguagePrimitives.ParseUInt32(this.debuggedProcess._gdbSession.DataEvaluateExpression("&(" + varExpr + ")[0]").Split(' ')[0]);
                        // Reads 2 bytes per character, 400 bytes for 200 characters, and keeps the
                        // text before the first zero character. A token outside 0..255 throws from
                        // the checked cast.
                        byte[] bytes = Array.ConvertAll(this.debuggedProcess._gdbSession.DataReadMemory(varAddr, 2 * MAX_STRING_SIZE), x => checked((byte)Microsoft.FSharp.Core.LanguagePrimitives.ParseUInt32(x)));
                        // Encoding.Unicode decodes little-endian UTF-16. Without a zero character,
                        // all 200 characters are kept.
                        value = System.Text.Encoding.Unicode.GetString(bytes).Split('\0')[0];
                    }
                    else if (Attributes.ContainsKey("value") && Attributes["value"].String.Length > 0)
                    {
                        value = Attributes["value"].String;
                    }
                    else
                    {
                        value = this.debuggedProcess._gdbSession.VarEvaluateExpression(Attributes["name"].String);
                    }
                }
                catch (Exception)
                {
                    // Any failure is stored as this text, which is nonempty, so later reads return
                    // it without retrying.
                    value = "Expression evaluation error";
                }
                this._value = value;
                return _value;
            }
            set
            {
                // We do not allow to change this property.
                Debug.Assert(false);
                return;
            }
        }
        internal void cleanup()
        {
            if (!this.disposed)
            {
                // The flag is set before VarDelete, so a delete that throws is not attempted
                // again.
                this.disposed = true;

                if (Attributes.ContainsKey("name"))
                {
                    this.debuggedProcess._gdbSession.VarDelete(Attributes["name"].String);
                }
              
            }
        }
    }
}
