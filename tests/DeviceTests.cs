/*
 * Checks how the launch options pick a debug target. A static constructor points the toolset
 * variable at a folder and writes registry keys for the three ports of one USB device. The tests
 * then build LaunchInfo objects from option text and check the chosen GDB, remote target, port
 * pair, launch parameter, working directory and timeout. One test steps a program under a real
 * gdbserver. Another checks that a launcher writing past a pipe's size still returns. The rest
 * check module listing and the equality and ordering of PortPair and PortDetails.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace GDBAdapter.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// These are the device-class keys under which Port files each interface; Ports holds the
        /// first two interfaces below and Modems holds the third.
        /// </summary>
        const string Ports = "{86e0d1e0-8089-11d0-9ce4-08003e301f73}";
        const string Modems = "{2c7089aa-2e0e-11d1-b114-00c04fc2aae4}";
        /// <summary>
        /// Files made here sit beside the programs the harness compiles, so every test shares the
        /// same folder.
        /// </summary>
        static readonly string Folder = Engine.Built;

        static DeviceTests()
        {
            // The launcher stand-in is found as %BREWMP_TOOLSET%\bin\cdblauncher.exe; Mono keeps
            // the registry in MONO_REGISTRY_PATH.
            Environment.SetEnvironmentVariable("BREWMP_TOOLSET", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            // A phone's Diagnostics and NMEA ports and its modem, the three of one USB device.
            Port(Ports, @"USB\VID_05C6&PID_9002&MI_00\7&2a&0&0000", "Qualcomm HS-USB Diagnostics 9002", "COM5");
            Port(Ports, @"USB\VID_05C6&PID_9002&MI_01\7&2a&0&0001", "Qualcomm HS-USB NMEA 9002", "COM6");
            Port(Modems, @"USB\VID_05C6&PID_9002&MI_02\7&2a&0&0002", "Qualcomm HS-USB Modem 9002", "COM7");
        }

        /// <summary>
        /// Writes two keys for one interface. The first is a link under the class key that names
        /// the instance and has Control\Linked set to 1. The second is the Enum entry, which holds
        /// the description and PortName. For the first port, the link key is
        /// ##?#USB#VID_05C6&amp;PID_9002&amp;MI_00#7&amp;2a&amp;0&amp;0000, with every backslash
        /// turned into '#'.
        /// </summary>
        static void Port(string deviceClass, string instance, string description, string portName)
        {
            using (var link = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\" + deviceClass + @"\##?#" + instance.Replace('\\', '#')))
            {
                link.SetValue("DeviceInstance", instance);
                // The key path is a subkey named "#" with Control below it.
                using (var control = link.CreateSubKey(@"#\Control"))
                    control.SetValue("Linked", 1);
            }
            using (var device = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instance))
            {
                device.SetValue("DeviceDesc", description);
                using (var parameters = device.CreateSubKey("Device Parameters"))
                    parameters.SetValue("PortName", portName);
            }
        }

        /// <summary>
        /// Only the executable, the working directory and the option text vary; every other
        /// argument is empty or zero. Callers pass the options as KEY=VALUE lines joined by CRLF.
        /// </summary>
        static LaunchInfo Launch(string exe, string options, string dir = "")
        {
            return new LaunchInfo(exe, "", dir, "", options, 0, 0, 0, 0);
        }

        /// <summary>
        /// Creates any missing folders and writes an empty file, because LaunchInfo throws on an
        /// executable that does not exist (see LaunchInfoRules).
        /// </summary>
        static string EmptyFile(string name)
        {
            var path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
            return path;
        }

        [Fact]
        public void GatewayDeviceRunsThroughTheLauncherAndGdbserver()
        {
            var elf = Engine.Build("hello", ".elf");
            EmptyFile("modules/other.elf");
            // SOLIBPATH names the folder that holds other.elf, next to the gateway device and an
            // application ID.
            var options = "TARGETDEVICE=BREW MP Gateway\r\nAPPID=0x1234\r\nSOLIBPATH=" + Path.Combine(Folder, "modules");
            // gdbserver serves a single session on port 60891, the same remote target
            // LaunchInfoRules expects for a device. The WaitForExit at the end therefore checks
            // that the session ended it.
            var server = Process.Start(new ProcessStartInfo("gdbserver", "--once :60891 " + elf) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            using (var engine = new Engine(Launch(elf, options, Folder)))
            {
                // The gateway device turns into the launch parameter "-device 1".
                Assert.Equal("-device 1", engine.Process.launchInfo.LaunchParam);
                engine.Process.SetBreakpoint("hello.c", 7, "device");
                engine.Process.ResumeFromLaunch();
                engine.Next("OnBreakpoint");
                Assert.Equal(7u, engine.Line());
                engine.Process.RemoveBreakpoint(0, "device");
                engine.Process.Continue(engine.Thread);
                engine.Next("OnProcessExit");
            }
            Assert.True(server.WaitForExit(5000));
        }

        [Fact]
        public void LauncherThatWritesMoreThanAPipeHoldsIsWaitedFor()
        {
            var launcher = EmptyFile("noisy/bin/cdblauncher.exe");
            // The script prints two lines, then 200000 bytes on stdout and 200000 on stderr, more
            // than a pipe buffer holds on each stream. LaunchCDB can only finish if it reads both
            // streams while it waits.
            File.WriteAllText(launcher, "#!/bin/sh\necho one; echo two; head -c 200000 /dev/zero; head -c 200000 /dev/zero >&2\n");
            Process.Start("chmod", "+x " + launcher).WaitForExit();
            var toolset = Environment.GetEnvironmentVariable("BREWMP_TOOLSET");
            // The variable is process-wide, so it is restored in the finally block for later tests
            // that use the folder set by the static constructor.
            Environment.SetEnvironmentVariable("BREWMP_TOOLSET", Path.Combine(Folder, "noisy"));
            try
            {
                // The launch runs on a task, so a launcher blocked on its output shows up as a
                // failed 10-second wait rather than a hung test.
                var launch = System.Threading.Tasks.Task.Run(() => GDBLauncher.LaunchCDB(Launch(EmptyFile("phone.elf"), "TARGETDEVICE=BREW MP 1\r\nAPPID=")));
                Assert.True(launch.Wait(10000), "the launcher was left blocked on its output");
            }
            finally
            {
                Environment.SetEnvironmentVariable("BREWMP_TOOLSET", toolset);
            }
        }

        [Theory]
        [InlineData("COM5")] // the Diagnostics port
        [InlineData("COM6 : NMEA")] // the NMEA port, swapped for its Diagnostics sibling
        [InlineData("COM7")] // the modem's port
        public void ComPortDeviceGetsTheDiagnosticsAndModemPortsOfThePhone(string targetDevice)
        {
            // Each form resolves through the registry to the Diagnostics port COM5 and the modem
            // COM7. The port becomes " -port COM5", and the modem becomes the remote target with a
            // \\.\ prefix; "COM6 : NMEA" is included among these forms.
            var launchInfo = Launch(EmptyFile("phone.elf"), "TARGETDEVICE=" + targetDevice + "\r\nAPPID=");
            Assert.Equal(new PortPair("COM5", "COM7"), launchInfo.portPair);
            Assert.Equal((" -port COM5", @"\\.\COM7"), (launchInfo.LaunchParam, launchInfo.RemoteTarget));
        }

        [Fact]
        public void UnknownComPortIsAnInvalidDevice()
        {
            // COM99 has no registry entry, so the constructor throws with a message that names the
            // device.
            var error = Assert.Throws<ArgumentException>(() => Launch(EmptyFile("phone.elf"), "TARGETDEVICE=COM99"));
            Assert.Equal("Invalid Device COM99", error.Message);
        }

        [Fact]
        public void LaunchInfoRules()
        {
            // This device target has an upper-case ELF extension and a folder ending in _ReleaseG.
            // It expects the ARM GDB, remote ":60891", an empty port pair, a timeout of 5, the
            // SOLIBPATH as given, and the folder cut back to /work.
            var device = Launch(EmptyFile("upper.ELF"), "TARGETDEVICE=BREW MP 1\r\nCONNECTIONTIMEOUT=5\r\nSOLIBPATH=/libs", "/work/app_ReleaseG");
            Assert.Equal((true, "arm-none-eabi-gdb.exe", ":60891", new PortPair("", "")), (device.IsDeviceTarget, device.GDB, device.RemoteTarget, device.portPair));
            Assert.Equal((5u, "/libs", "/work"), (device.ConnectionTimeout, device.SoLibPath, device.WorkingDirectory));
            var local = Launch(EmptyFile("local"), "CONNECTIONTIMEOUT=soon", "/work/app");
            // The non-numeric timeout "soon" falls back to 10. A local target gets gdb.exe and an
            // empty solib path, and keeps /work/app unchanged.
            Assert.Equal((false, "gdb.exe", 10u, "", "/work/app"), (local.IsDeviceTarget, local.GDB, local.ConnectionTimeout, local.SoLibPath, local.WorkingDirectory));
            // With no timeout option the value is also 10; a folder ending in _Release is cut back
            // to its parent, as _ReleaseG is.
            Assert.Equal((10u, "/work"), (Launch(local.Exe, "", "/work/app_Debug").ConnectionTimeout, Launch(local.Exe, "", "/work/app_Release").WorkingDirectory));
            Assert.Throws<ArgumentException>(() => Launch(Path.Combine(Folder, "missing.elf"), ""));
        }

        [Fact]
        public void AdditionalModulesAreTheOtherElfFilesOfTheSearchFolders()
        {
            EmptyFile("first/a.elf");
            EmptyFile("first/main.elf");
            EmptyFile("first/notes.txt");
            EmptyFile("second/b.elf");
            var search = string.Join(";", Path.Combine(Folder, "first"), Path.Combine(Folder, "second"), Path.Combine(Folder, "none"));
            // The result is ",a,b": every .elf in the searched folders except main, each with a
            // leading comma. notes.txt is skipped, and the folder "none", which does not exist,
            // adds nothing.
            Assert.Equal(",a,b", GDBLauncher.AdditionalModules(search, "main"));
        }

        [Fact]
        public void PortPairAndPortDetailsEqualityAndOrdering()
        {
            var pair = new PortPair("COM5", "COM7");
            // Equal pairs are Equal and give equal hash codes; a different second port breaks
            // equality.
            Assert.Equal((true, pair.GetHashCode()), (pair.Equals(new PortPair("COM5", "COM7")), new PortPair("COM5", "COM7").GetHashCode()));
            Assert.False(pair.Equals(new PortPair("COM5", "COM8")));
            // Ordering compares the first port and uses the second only on a tie. COM5 sorts below
            // COM6, while COM7 sorts above COM6 once both first ports are COM5.
            Assert.True(pair.CompareTo(new PortPair("COM6", "COM1")) < 0);
            Assert.True(pair.CompareTo(new PortPair("COM5", "COM6")) > 0);
            // A null pair compares as 1, so every pair sorts above null.
            Assert.Equal(1, pair.CompareTo((PortPair)null));

            var port = new PortDetails("VID_1", "PID_2", "2a", "COM5", "Diagnostics");
            var same = new PortDetails("VID_1", "PID_2", "2a", "COM5", "Diagnostics");
            Assert.Equal((true, port.GetHashCode()), (port.Equals(same), same.GetHashCode()));
            Assert.False(port.Equals(new PortDetails("VID_1", "PID_2", "2a", "COM5", "NMEA")));
            // PortDetails compare field by field from the vendor ID onward. VID_1 sorts below
            // VID_2 whatever follows, and PID_2 sorts above PID_1 under the same vendor.
            Assert.True(port.CompareTo(new PortDetails("VID_2", "PID_1", "1", "COM1", "A")) < 0);
            Assert.True(port.CompareTo(new PortDetails("VID_1", "PID_1", "3", "COM9", "Z")) > 0);
            // The two-argument overload, given null as its second argument, still orders on the
            // last field: "Diagnostics" sorts below "E".
            Assert.True(port.CompareTo(new PortDetails("VID_1", "PID_2", "2a", "COM5", "E"), null) < 0);
            Assert.Equal(1, port.CompareTo((PortDetails)null));
        }
    }
}
