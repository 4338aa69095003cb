/*
 * Holds one port read from the registry: vendor and product codes, instance id, port name and
 * description. Equality, hashing and ordering all cover the five fields, so instances act as
 * values in sets, maps and structural comparison. Ordering is handed to functions in
 * PortDiscovery.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Microsoft.FSharp.Core;
using AdapterSupport;

namespace GDBAdapter
{
    public sealed class PortDetails : IEquatable<PortDetails>, System.Collections.IStructuralEquatable, IComparable<PortDetails>, IComparable,
       System.Collections.IStructuralComparable
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal String VendorCode;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal String ProductCode;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal String InstanceKey;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal String PortName;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal String Description;

        public String Vid{
            get { return this.VendorCode; }
        }
        public String Pid{
            get { return this.ProductCode; }
        }
        public String Instanceid{
            get { return this.InstanceKey; }
        }
        public String Name{
            get { return this.PortName;  }
        }
        public String Desc {
            get { return this.Description; }
        }

        public PortDetails( String vid, String pid, String instanceid, String name, String desc) {
            this.VendorCode = vid;
            this.ProductCode = pid;
            this.InstanceKey = instanceid;
            this.PortName = name;
            this.Description = desc;
        }
        

        /// <summary>
        /// Any instance sorts after null, which returns 1 before PortDiscovery is asked.
        /// </summary>
        public Int32 CompareTo(PortDetails obj)
        {
            if (obj == null)
                return 1;
            else
            {
                return PortDiscovery.ComparePortsWithComparer(this, obj, null);
            }
        }

        public Int32 CompareTo(object obj)
        {
            // A null argument reaches the typed overload and gives 1; an object of another type
            // makes the cast throw InvalidCastException.
            return CompareTo((PortDetails)obj);
        }

        public Int32 CompareTo(object obj, System.Collections.IComparer comp)
        {
            var other = (PortDetails)obj;
            if (obj == null)
                return 1;
            else
            {
               // Unlike the typed CompareTo, this goes through ComparePortsByFields, and the
               // comparer argument is not passed on.
               return PortDiscovery.ComparePortsByFields(this, other, null);
            }
        }

        public Int32 GetHashCode(System.Collections.IEqualityComparer comp)
        {
            var hash_ = 0;
            // Fields are mixed from Description to VendorCode. Each step adds the constant, the
            // field's own string hash (0 for null) and the running hash shifted left by 6 and
            // right by 2. Starting from 0, the first step gives the constant plus the hash of
            // Description. Equal fields give equal string hashes, so equal instances hash alike.
            hash_ = -1640531527 + ((Description != null ? Description.GetHashCode() : 0) + ((hash_ << 6) + (hash_ >> 2)));
            hash_ = -1640531527 + ((PortName != null ? PortName.GetHashCode() : 0) + ((hash_ << 6) + (hash_ >> 2)));
            hash_ = -1640531527 + ((InstanceKey != null ? InstanceKey.GetHashCode() : 0) + ((hash_ << 6) + (hash_ >> 2)));
            hash_ = -1640531527 + ((ProductCode != null ? ProductCode.GetHashCode() : 0) + ((hash_ << 6) + (hash_ >> 2)));
            hash_ = -1640531527 + ((VendorCode != null ? VendorCode.GetHashCode() : 0) + ((hash_ << 6) + (hash_ >> 2)));
            return hash_;
        }

        public override Int32 GetHashCode()
        {
            // The overload never reads its comparer argument, so both hash methods give the same
            // value.
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        public Boolean Equals(object obj, System.Collections.IEqualityComparer comp)
        {
            // Fields are compared with ordinal string.Equals, where two nulls count as equal; an
            // argument that is not a PortDetails gives false.
            return obj is PortDetails other ? string.Equals(VendorCode, other.VendorCode) && string.Equals(ProductCode, other.ProductCode) && string.Equals(InstanceKey, other.InstanceKey) && string.Equals(PortName, other.PortName) && string.Equals(Description, other.Description) : false;
        }

        public Boolean Equals(PortDetails obj)
        {
            // A null argument gives false.
            return obj != null && string.Equals(VendorCode, obj.VendorCode) && string.Equals(ProductCode, obj.ProductCode) && string.Equals(InstanceKey, obj.InstanceKey) && string.Equals(PortName, obj.PortName) && string.Equals(Description, obj.Description);
        }

        public override Boolean Equals(object obj)
        {
            return obj is PortDetails other ? Equals(other) : false;
        }       
    }
}
