/*
 * Starts a debug session. For device targets it first runs a launcher helper and waits for it to
 * exit, then creates a GDBSession, which starts GDB, and connects it. The helper's command line
 * carries the launch parameters, the primary module, the other ELF modules found on the
 * shared-library search path and an optional application id. The helper executable is the first
 * existing file among a list of candidate paths.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.IO;
using System.Threading;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AdapterSupport;
#nullable enable

namespace GDBAdapter {
    
    public class GDBLauncher {
    
        public GDBLauncher() { }
        
        public static string AdditionalModules(string searchPath, string primaryModule) {
          var searchPaths = searchPath.Split(';');
          // Lists files in each directory through ElfFileLister, flattens them, reduces each to a
          // base name and drops the primary module. The rest are folded with CommaJoiner from an
          // empty start, so with no other modules the result is the empty string.
          return SeqModule.Fold<string, string>(new FileUtilities.CommaJoiner(), "", SeqModule.Filter<string>(new FileUtilities.PrimaryModuleFilter(primaryModule), SeqModule.Map<string, string>(new FileUtilities.FileBaseNameGetter(), SeqModule.Concat<string[], string>(SeqModule.Map<string, string[]>(new FileUtilities.ElfFileLister(), searchPaths)))));
        }
        
        public static void LaunchCDB(LaunchInfo launchInfo) {
          var cdblaunch = new Process();
          cdblaunch.StartInfo.FileName = GetCDBLauncher();
          var argStr = new StringBuilder(launchInfo.LaunchParam + " -mod " + launchInfo.primaryModule);
          // Appended with no space after the primary module, so any separator must come from the
          // folded string itself.
          argStr.Append(AdditionalModules(launchInfo.SoLibPath, launchInfo.primaryModule));
          var appId = launchInfo.launchParams["APPID"];
          if (appId != null && appId.Length != 0)
            argStr.Append(" -app " + appId);
          cdblaunch.StartInfo.Arguments = argStr.ToString();
          cdblaunch.StartInfo.UseShellExecute = false;
          cdblaunch.StartInfo.RedirectStandardInput = true;
          cdblaunch.StartInfo.RedirectStandardOutput = true;
          cdblaunch.StartInfo.RedirectStandardError = true;
          cdblaunch.StartInfo.CreateNoWindow = true;
          GDBAdapter.Log.GDBTrace.Invoke(cdblaunch.StartInfo.FileName + " " + cdblaunch.StartInfo.Arguments);
          if (!cdblaunch.Start())
            PrintfModule.PrintFormatToStringThen<Unit, Unit>(new FileUtilities.MessageThrower(), new PrintfFormat<Unit, Unit, string, Unit, Unit>("cdblauncher process failed to start"));
          // Only the first two lines of the launcher's output are traced; the rest, and its
          // errors, are read and dropped, so that the launcher never waits on a full pipe.
          cdblaunch.StandardError.ReadToEndAsync();
          GDBAdapter.Log.GDBTrace.Invoke(cdblaunch.StandardOutput.ReadLine()); //read the first line
          GDBAdapter.Log.GDBTrace.Invoke(cdblaunch.StandardOutput.ReadLine());
          cdblaunch.StandardOutput.ReadToEndAsync();
          // Blocks until the helper exits, so GDB is started only after the helper has finished.
          cdblaunch.WaitForExit();
          Thread.Sleep(1000); // idle a little bit to ensure that the target is knocked up
        }
        
        public static GDBSession Launch(LaunchInfo launchInfo) {
          if (launchInfo.isDeviceTarget) //start cdb before connecting gdb
            GDBLauncher.LaunchCDB(launchInfo);
          GDBSession gdbins = new GDBSession(launchInfo);
          gdbins.Connect();
          return gdbins;
        }
        
        public static string GetCDBLauncher() {
          var execPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\..\\cdblauncher.exe";
          // Candidates are tried in order: first beside the adapter's parent directory, then two
          // paths built from environment variables. Each is expanded before the existence check,
          // and ListModule.Find throws KeyNotFoundException when none exists.
          return ListModule.Find(new FileUtilities.FileExistsCheck(), ListModule.Map(new FileUtilities.EnvironmentVariableExpander(), FSharpList<string>.Cons(execPath, FSharpList<string>.Cons("%BREWMP_TOOLSET%\\bin\\cdblauncher.exe", FSharpList<string>.Cons("%BREWMPSDK%\\..\\tools\\bin\\cdblauncher.exe", FSharpList<string>.Empty)))));
        }
    }
}
