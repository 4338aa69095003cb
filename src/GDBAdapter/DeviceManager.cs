/*
 * Finds, in the Windows registry, the pair of port names a device target is reached through: a
 * diagnostics port and a modem port. GetPorts lists the device instances under one device class
 * key. GetDiagModemPair searches those instances by the name it is given, and FindMatchingPort
 * pairs a found port with a partner in another class. Lookups pass F# options, where null is None,
 * so one failed step makes the next return null and GetDiagModemPair throw ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AdapterSupport;

namespace GDBAdapter
{
    public class DeviceManager
    {
        internal String ModemGUID;
        internal String PortsGUID;

        /// <summary>The one device manager, the one that PortDiscovery creates.</summary>
        public static DeviceManager Instance => PortDiscovery.DeviceManager;

        public DeviceManager()
        {
            ModemGUID = "{2c7089aa-2e0e-11d1-b114-00c04fc2aae4}";
            PortsGUID = "{86e0d1e0-8089-11d0-9ce4-08003e301f73}";
        }


        public PortPair GetDiagModemPair(String targetDevice)
        {
            // Only the text before the first colon names the port, trimmed: "COM5: phone" gives
            // "COM5", and input with no colon is used whole.
            var stokens = targetDevice.Split(new Char[] { ':' });
            var port = stokens[0].Trim();
            var pd1 = SeqModule.TryFind(new PortDiscovery.PortNameMatcher(port), GetPorts(PortsGUID));

            if (pd1 != null)
            {
                var diag = pd1.Value;
                FSharpOption<PortDetails> pd2;

                // A match whose description contains NMEA is not used itself; a port matching it
                // with "Diagnostics" is looked up in the same class and used instead.
                if (diag.Desc.Contains("NMEA"))
                    pd2 = FindMatchingPort(pd1, "Diagnostics", PortsGUID);
                else
                    pd2 = pd1;


                // The modem is matched against the diagnostics port with an empty match string; if
                // pd2 is null this returns null and the throw follows.
                var modem = FindMatchingPort(pd2, "", ModemGUID);

                if (pd2 != null && modem != null)
                    return new PortPair(pd2.Value.Name, modem.Value.Name);
                else
                {
                    throw new ArgumentException("Invalid Device " + targetDevice);
                }
            }
            else
            {
                // When no port in the ports class matches, the name is tried exactly against the
                // modem class, and the diagnostics partner is then searched in the ports class.
                var pd2 = SeqModule.TryFind(new PortDiscovery.PortNameEquals(port), GetPorts(ModemGUID));
                if (pd2 != null)
                {
                    var modem = pd2;
                    var diag = FindMatchingPort(modem, "Diagnostics", PortsGUID);
                    if (modem != null && diag != null)
                        return new PortPair(diag.Value.Name, modem.Value.Name);
                }
                throw new ArgumentException("Invalid Device " + targetDevice);
            }
        }

        internal IEnumerable<PortDetails> GetPorts(String deviceClassGUID)
        {
            var dcClassKey = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\DeviceClasses\\" + deviceClassGUID);

            if (dcClassKey != null)
            {
                var subKeys = dcClassKey.GetSubKeyNames();

                // Subkeys are filtered to linked instances, mapped to instance ids, filtered to
                // USB ones and read into PortDetails. The Seq pipeline is lazy, so the registry is
                // read again each time the result is enumerated.
                return SeqModule.Map(new PortDiscovery.PortDetailsReader(),
                    SeqModule.Filter(new PortDiscovery.IsUsbInstance(),
                        SeqModule.Map(new PortDiscovery.InstanceIdReader(dcClassKey),
                            SeqModule.Filter(new PortDiscovery.IsLinkedInstance(dcClassKey), subKeys))));
            }
            else
            {
                return new PortDetails[0];
            }
        }

        internal FSharpOption<PortDetails> FindMatchingPort(FSharpOption<PortDetails> portO, string matchString, string deviceClassGUID)
        {
            // None in gives None out, so chained lookups fall through without a check at each
            // step.
            if (portO == null)
                return null;

            var port = portO.Value;
            return SeqModule.TryFind(new PortDiscovery.PortMatcher(matchString, port), GetPorts(deviceClassGUID));
        }

        internal FSharpOption<PortDetails> FindADiagPort()
        {
            return SeqModule.TryFind(new PortDiscovery.IsDiagnosticsPort(), GetPorts(PortsGUID));
        }
    }
}
