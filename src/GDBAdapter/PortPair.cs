/*
 * Holds a diagnostics port name and a modem port name, with equality, hashing and ordinal ordering
 * over both fields. LaunchInfo builds one, and the pair is empty for targets not reached by ports.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Microsoft.FSharp.Core;

namespace GDBAdapter
{
    public sealed class PortPair : IEquatable<PortPair>, System.Collections.IStructuralEquatable, IComparable<PortPair>, IComparable,
       System.Collections.IStructuralComparable
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal String DiagPort;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal String ModemPort;

        public String Diag {
            get { return this.DiagPort; }
        }
 
        public String Modem {
            get { return this.ModemPort; }
        }
        public PortPair(String diag, String modem)
        {
            this.DiagPort = diag;
            this.ModemPort = modem;
        }
        /// <summary>
        /// Orders by DiagPort, then by ModemPort, both ordinally: ("COM3","COM9") sorts after
        /// ("COM3","COM10") because '9' comes after '1'. Any instance sorts after null, so a null
        /// argument gives 1.
        /// </summary>
        public Int32 CompareTo(PortPair obj)
        {
            if (obj == null)
                return 1;
            else
            {
                var diagOrder = String.CompareOrdinal(DiagPort, obj.DiagPort);
                if (diagOrder < 0)
                    return diagOrder;
                else if (diagOrder > 0)
                    return diagOrder;
                else return String.CompareOrdinal(ModemPort, obj.ModemPort);
            }
        }

        public Int32 CompareTo(object obj)
        {
            // A null argument gives 1 through the typed overload; an object of another type throws
            // InvalidCastException.
            return CompareTo((PortPair)obj);
        }

        /// <summary>
        /// Same ordering as the typed CompareTo; the comparer argument is not used.
        /// </summary>
        public Int32 CompareTo(object obj, System.Collections.IComparer comp)
        {
            var other = (PortPair)obj;
            if (obj == null)
                return 1;
            else
            {
                var diagOrder = String.CompareOrdinal(DiagPort, other.DiagPort);
                if (diagOrder < 0)
                    return diagOrder;
                else if (diagOrder > 0)
                    return diagOrder;
                else  return String.CompareOrdinal(this.ModemPort, other.ModemPort);
            }
        }

        public Int32 GetHashCode(System.Collections.IEqualityComparer comp)
        {
            var hash_ = 0;
            // ModemPort is mixed in before DiagPort. Each step adds the constant, the field's
            // string hash (0 for null) and the running hash shifted left by 6 and right by 2.
            hash_ = -1640531527 + ((ModemPort != null ? ModemPort.GetHashCode() : 0) + ((hash_ << 6) + (hash_ >> 2)));
            hash_ = -1640531527 + ((DiagPort != null ? DiagPort.GetHashCode() : 0) + ((hash_ << 6) + (hash_ >> 2)));
            return hash_;
        }

        public override Int32 GetHashCode()
        {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        public Boolean Equals(object obj, System.Collections.IEqualityComparer comp)
        {
            // Both names are compared ordinally, with two nulls counting as equal, which keeps
            // equality in line with the hash above.
            return obj is PortPair other ? string.Equals(DiagPort, other.DiagPort) && string.Equals(ModemPort, other.ModemPort) : false;
        }

        public Boolean Equals(PortPair obj)
        {
            return obj != null && string.Equals(DiagPort, obj.DiagPort) && string.Equals(ModemPort, obj.ModemPort);
        }

        public override Boolean Equals(object obj)
        {
            return obj is PortPair other ? Equals(other) : false;
        }
    }
}
