/*
 * Turns a launch request into what is needed to start GDB: the executable, its directory,
 * key/value options and, for .elf device targets, the ports or fixed address to connect through.
 * The constructor parses the options, checks that the executable exists, classifies the target
 * and, for a port-based device, asks DeviceManager for the port pair. A bad target device
 * therefore fails at construction. The properties derive from that state.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AdapterSupport;

namespace GDBAdapter
{
    public class LaunchInfo
    {
        internal String exe;
        internal String dir;
        internal FSharpMap<String, String> launchParams;
        internal String primaryModule;
        internal Boolean isDeviceTarget;
        internal Boolean isGatewayTarget;
        internal PortPair portPair;

        public LaunchInfo(String exe, String commandLine, String dir, String environment, String options, UInt32 launchFlags, UInt32 stdInput, UInt32 stdOutput, UInt32 stdError)
        {
            this.exe = exe;
            this.dir = dir;

            // Options are split into lines, and KeyValueSplitter turns each line into a key and a
            // value; with Map.ofSeq, a repeated key keeps its last value.
            launchParams = MapModule.OfSeq(SeqModule.Map(new KeyValueParsing.KeyValueSplitter(), options.Split(new Char[] {'\r', '\n'})));

            if (!File.Exists(exe))
                throw new ArgumentException(exe + " does not exist");

            primaryModule = Path.GetFileNameWithoutExtension(exe);
            isDeviceTarget = String.Compare(".elf", Path.GetExtension(exe), true) == 0;

            String targetDevice;
            // Device targets must carry a TARGETDEVICE option; the map indexer throws
            // KeyNotFoundException when it is missing.
            if (isDeviceTarget)
                targetDevice = launchParams["TARGETDEVICE"];
            else
                targetDevice = "";

            isGatewayTarget = isDeviceTarget ? targetDevice.StartsWith("BREW MP") : false;

            // Non-device targets and gateway targets get an empty pair. Only the remaining case
            // asks DeviceManager, which throws ArgumentException when no matching ports are found.
            portPair = !isDeviceTarget || isGatewayTarget ? new PortPair("", "") : DeviceManager.Instance.GetDiagModemPair(targetDevice); 
        }

        public LaunchInfo(String exe)
            : this(exe, "", "", "", "", 0, 0, 0, 0)
        {
        }

        public String this[String key]
        {
            get
            {
                return launchParams[key];
            }
        }

        public String Exe
        {
            get
            {
                return exe;
            }
        }

        public String WorkingDirectory
        {
            get
            {
                // A trailing _Debug, _ReleaseG or _Release suffix maps to the parent directory:
                // C:\proj\app_Debug gives C:\proj. The pattern needs at least one character before
                // the underscore.
                if (Regex.IsMatch(dir, "^.+_(Debug|ReleaseG|Release)$"))
                    return Path.GetDirectoryName(dir);
                else
                    return dir;
            }
        }

        public String PrimaryModule
        {
            get
            {
                return primaryModule;
            }
        }

        public String LaunchParam
        {
            get
            {
                // Gateway targets pass a fixed device argument; other targets pass the diagnostics
                // port name, with a leading space.
                if (isGatewayTarget)
                    return "-device 1";
                else
                    return " -port " + portPair.DiagPort;
            }
        }

        public String RemoteTarget
        {
            get
            {
                // Port-based targets reach the modem port through the Win32 device namespace
                // prefix, so COM12 becomes \\.\COM12.
                if (isGatewayTarget)
                    return ":60891";
                else
                    return "\\\\.\\" + portPair.ModemPort;
            }
        }

        public String AppId
        {
            get
            {
                return launchParams["APPID"];
            }
        }

        public String SoLibPath
        {
            get
            {
                if (launchParams.ContainsKey("SOLIBPATH"))
                    return launchParams["SOLIBPATH"];
                else
                    return "";
            }
        }

        public Boolean IsDeviceTarget
        {
            get
            {
                return isDeviceTarget;
            }
        }
        public String GDB
        {
            get
            {
                if (isDeviceTarget)
                    return "arm-none-eabi-gdb.exe";
                else
                    return "gdb.exe";
            }
        }

        public UInt32 ConnectionTimeout
        {
            get
            {
                // A missing key, or a value that does not parse as an unsigned integer, falls back
                // to 10.
                try
                {
                    return LanguagePrimitives.ParseUInt32(launchParams["CONNECTIONTIMEOUT"]);
                }
                catch (Exception ex)
                {
                    return 10;
                }

            }
        }
    }
}
