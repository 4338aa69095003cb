/*
 * Builds serial port records from the Windows registry and supplies the comparers and predicates
 * used to order and select them. Instance paths under SYSTEM\CurrentControlSet\Enum are split on
 * '&' and '\' to get the vendor, product and instance fields. The device key's DeviceDesc value
 * and the PortName value in its "Device Parameters" subkey complete each PortDetails. Other
 * function objects read instance names from a registry key given to them, keep USB or linked
 * instances, and pick ports by name, by description text, or by sharing a device with a known
 * port. A static constructor creates one DeviceManager shared through this class.
 */
namespace AdapterSupport
{
    using Microsoft.FSharp.Collections;
    using Microsoft.FSharp.Core;
    using Microsoft.Win32;
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    
    internal static class PortDiscovery
    {
        
        /// <summary>
        /// Set once by the static constructor and read-only afterwards, so every caller sees the
        /// same DeviceManager instance.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly GDBAdapter.DeviceManager DeviceManager;
        
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int LookupCount;
        
        /// <summary>
        /// Orders two ports by VendorCode, then ProductCode, InstanceKey, PortName and Description,
        /// returning the first nonzero ordinal result. For example, equal vendors "B" with products
        /// "C" and "D" return a negative value from the product step, and the later fields are
        /// never read.
        /// </summary>
        internal static int ComparePortsWithComparer(GDBAdapter.PortDetails @this, GDBAdapter.PortDetails obj, Microsoft.FSharp.Core.Unit unitVar)
        {
            int vendorOrder;
            // CompareOrdinal compares UTF-16 code units, so it is case-sensitive ("Z" sorts before
            // "a"), and a null string sorts before any non-null one.
            vendorOrder = string.CompareOrdinal(@this.VendorCode, obj.VendorCode);
            if ((vendorOrder < 0))
            {
                return vendorOrder;
            }
            else
            {
                if ((vendorOrder > 0))
                {
                    return vendorOrder;
                }
                else
                {
                    int productOrder = string.CompareOrdinal(@this.ProductCode, obj.ProductCode);
                    if ((productOrder < 0))
                    {
                        return productOrder;
                    }
                    else
                    {
                        if ((productOrder > 0))
                        {
                            return productOrder;
                        }
                        else
                        {
                            int instanceOrder = string.CompareOrdinal(@this.InstanceKey, obj.InstanceKey);
                            if ((instanceOrder < 0))
                            {
                                return instanceOrder;
                            }
                            else
                            {
                                if ((instanceOrder > 0))
                                {
                                    return instanceOrder;
                                }
                                else
                                {
                                    int portOrder = string.CompareOrdinal(@this.PortName, obj.PortName);
                                    if ((portOrder < 0))
                                    {
                                        return portOrder;
                                    }
                                    else
                                    {
                                        if ((portOrder > 0))
                                        {
                                            return portOrder;
                                        }
                                        else
                                        {
                                            return string.CompareOrdinal(@this.Description, obj.Description);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Uses the same field order and the same ordinal comparisons as ComparePortsWithComparer,
        /// so the two always agree on the sign of the result for any pair.
        /// </summary>
        internal static int ComparePortsByFields(GDBAdapter.PortDetails @this, GDBAdapter.PortDetails obj, Microsoft.FSharp.Core.Unit unitVar)
        {
            int vendorOrder = string.CompareOrdinal(@this.VendorCode, obj.VendorCode);
            if ((vendorOrder < 0))
            {
                return vendorOrder;
            }
            else
            {
                if ((vendorOrder > 0))
                {
                    return vendorOrder;
                }
                else
                {
                    int productOrder = string.CompareOrdinal(@this.ProductCode, obj.ProductCode);
                    if ((productOrder < 0))
                    {
                        return productOrder;
                    }
                    else
                    {
                        if ((productOrder > 0))
                        {
                            return productOrder;
                        }
                        else
                        {
                            int instanceOrder = string.CompareOrdinal(@this.InstanceKey, obj.InstanceKey);
                            if ((instanceOrder < 0))
                            {
                                return instanceOrder;
                            }
                            else
                            {
                                if ((instanceOrder > 0))
                                {
                                    return instanceOrder;
                                }
                                else
                                {
                                    int portOrder = string.CompareOrdinal(@this.PortName, obj.PortName);
                                    if ((portOrder < 0))
                                    {
                                        return portOrder;
                                    }
                                    else
                                    {
                                        if ((portOrder > 0))
                                        {
                                            return portOrder;
                                        }
                                        else
                                        {
                                            return string.CompareOrdinal(@this.Description, obj.Description);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Guards the indexed reads of a split path: an index past the end gives "" instead of
        /// throwing, so splitting into 3 fields and asking for index 5 returns "".
        /// </summary>
        internal static string FieldOrEmpty(string[] fields, int i)
        {
            if ((fields.Length > i))
            {
                return fields[i];
            }
            else
            {
                return "";
            }
        }
        
        /// <summary>
        /// Runs before the first use of any static member, so DeviceManager is never seen unset.
        /// </summary>
        static PortDiscovery()
        {
            DeviceManager = new GDBAdapter.DeviceManager();
        }
        
        [global::System.Serializable]
        internal class PortNameMatcher : FSharpFunc<GDBAdapter.PortDetails, bool>
        {
            
            public string portName;
            
            internal PortNameMatcher(string portName)
            {
                this.portName = portName;
            }
            
            /// <summary>
            /// A name containing "COM" must match PortName exactly. Any other name is ignored, and
            /// then every port whose description contains "Diagnostics" matches. For example "COM3"
            /// matches only PortName "COM3", while "auto" matches the diagnostics ports.
            /// </summary>
            public override bool Invoke(GDBAdapter.PortDetails x)
            {
                // Contains is an ordinal, case-sensitive check, so "com3" takes the description
                // branch.
                if (portName.Contains("COM"))
                {
                    return string.Equals(portName, x.PortName);
                }
                else
                {
                    return x.Description.Contains("Diagnostics");
                }
            }
        }
        
        [global::System.Serializable]
        internal class PortNameEquals : FSharpFunc<GDBAdapter.PortDetails, bool>
        {
            
            public string portName;
            
            internal PortNameEquals(string portName)
            {
                this.portName = portName;
            }
            
            /// <summary>
            /// Exact ordinal match with no "COM" special case, unlike PortNameMatcher;
            /// string.Equals treats two nulls as equal.
            /// </summary>
            public override bool Invoke(GDBAdapter.PortDetails x)
            {
                return string.Equals(portName, x.PortName);
            }
        }
        
        [global::System.Serializable]
        internal class PortDetailsReader : FSharpFunc<string, GDBAdapter.PortDetails>
        {
            
            internal PortDetailsReader()
            {
            }
            
            /// <summary>
            /// x is an instance path relative to the Enum key. Splitting on both separators numbers
            /// its pieces in one sequence, so "A\B&amp;C\D&amp;E&amp;F" gives fields 1, 2 and 5 as
            /// "B", "C" and "F". Paths with fewer pieces get "" for the missing ones. The using
            /// declarations close both registry keys when the method returns, after the values have
            /// been read.
            /// </summary>
            public override GDBAdapter.PortDetails Invoke(string x)
            {
                using RegistryKey deviceKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(("SYSTEM\\CurrentControlSet\\Enum\\" + x));
                using RegistryKey parametersKey = deviceKey.OpenSubKey("Device Parameters");
                string[] parts = x.Split(new char[] {
                            '&',
                            '\\'});
                // OpenSubKey returns null for an absent key, and GetValue returns null for an
                // absent value. The device key, its "Device Parameters" subkey and both values
                // must therefore exist, because they are used without null checks.
                return new GDBAdapter.PortDetails(PortDiscovery.FieldOrEmpty(parts, 1), PortDiscovery.FieldOrEmpty(parts, 2), PortDiscovery.FieldOrEmpty(parts, 5), parametersKey.GetValue("PortName").ToString(), deviceKey.GetValue("DeviceDesc").ToString());
            }
        }
        
        [global::System.Serializable]
        internal class IsUsbInstance : FSharpFunc<string, bool>
        {
            
            internal IsUsbInstance()
            {
            }
            
            /// <summary>
            /// Case-insensitive prefix test, so "usb\..." passes too, as does any path whose first
            /// segment merely begins with those letters.
            /// </summary>
            public override bool Invoke(string instance)
            {
                return instance.StartsWith("USB", global::System.StringComparison.OrdinalIgnoreCase);
            }
        }
        
        /// <summary>
        /// Turns a value name under the held key into the DeviceInstance string stored in the
        /// subkey of that name.
        /// </summary>
        internal class InstanceIdReader : FSharpFunc<string, string>
        {
            
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public RegistryKey matchValue;
            
            internal InstanceIdReader(Microsoft.Win32.RegistryKey matchValue)
            {
                this.matchValue = matchValue;
            }
            
            /// <summary>
            /// matchValue is never disposed here. Whoever opened it must keep it open while this
            /// function runs and close it afterwards. A missing subkey or DeviceInstance value
            /// throws.
            /// </summary>
            public override string Invoke(string x)
            {
                using RegistryKey subKey = matchValue.OpenSubKey(x);
                return subKey.GetValue("DeviceInstance").ToString();
            }
        }
        
        internal class IsLinkedInstance : FSharpFunc<string, bool>
        {
            
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public RegistryKey matchValue;
            
            internal IsLinkedInstance(Microsoft.Win32.RegistryKey matchValue)
            {
                this.matchValue = matchValue;
            }
            
            /// <summary>
            /// An absent "x\#\Control" key means not linked and gives false. When the key exists,
            /// its Linked value is read as text without a null check and counts only if it equals
            /// "1".
            /// </summary>
            public override bool Invoke(string x)
            {
                using RegistryKey controlKey = matchValue.OpenSubKey((x + "\\#\\Control"));
                if (controlKey != null)
                {
                    return string.Equals(controlKey.GetValue("Linked").ToString(), "1");
                }
                else
                {
                    return false;
                }
            }
        }
        
        [global::System.Serializable]
        internal class PortMatcher : FSharpFunc<GDBAdapter.PortDetails, bool>
        {
            
            public string matchString;
            
            public GDBAdapter.PortDetails port;
            
            internal PortMatcher(string matchString, GDBAdapter.PortDetails port)
            {
                this.matchString = matchString;
                this.port = port;
            }
            
            /// <summary>
            /// Checks vendor, then product, then instance against the stored port, each only after
            /// the previous one matched. The description is examined only when all three agree. For
            /// example, a candidate with the same three fields and the description "X Diagnostics"
            /// matches the matchString "Diagnostics". An empty matchString accepts any description,
            /// since Contains("") is true.
            /// </summary>
            public override bool Invoke(GDBAdapter.PortDetails x)
            {
                bool sameProduct;
                if (string.Equals(port.VendorCode, x.VendorCode))
                {
                    sameProduct = string.Equals(port.ProductCode, x.ProductCode);
                }
                else
                {
                    sameProduct = false;
                }
                bool sameInstance;
                if (sameProduct)
                {
                    sameInstance = string.Equals(port.InstanceKey, x.InstanceKey);
                }
                else
                {
                    sameInstance = false;
                }
                if (sameInstance)
                {
                    return x.Description.Contains(matchString);
                }
                else
                {
                    return false;
                }
            }
        }
        
        [global::System.Serializable]
        internal class IsDiagnosticsPort : FSharpFunc<GDBAdapter.PortDetails, bool>
        {
            
            internal IsDiagnosticsPort()
            {
            }
            
            /// <summary>
            /// The same description test as the non-COM branch of PortNameMatcher, usable on its
            /// own as a filter.
            /// </summary>
            public override bool Invoke(GDBAdapter.PortDetails x)
            {
                return x.Description.Contains("Diagnostics");
            }
        }
    }
}
