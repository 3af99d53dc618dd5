using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PELRAVEL.CommandCenter.Tests
{
    /// <summary>
    /// The stand-in Control Center of stubs/ControlCenter, run on a data file the test writes.
    /// </summary>
    internal sealed class ControlCenterStandIn : IDisposable
    {
        internal static readonly string ProgramFilesX86 = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "ControlCenter", "bin"));
        internal static readonly string StubsDir = Path.GetDirectoryName(Path.GetDirectoryName(ProgramFilesX86));
        private static readonly string[] Objects = { "/dev/shm/MCCHMSharedMemory", "/dev/shm/MCCOCSharedMemory" };

        private readonly Process process;

        internal ControlCenterStandIn(string data)
        {
            Stop();
            string dataFile = Path.GetTempFileName();
            File.WriteAllText(dataFile, data);
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(ProgramFilesX86, "PELRAVEL", "ControlCenter", "ControlCenter.exe") + "\" \"" + dataFile + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            this.process = Process.Start(info);
            // Its first line comes once both objects are filled.
            this.process.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Removing its shared-memory objects stops any stand-in, also one that /startcchost
        /// launched; it polls every 50 ms.
        /// </summary>
        internal static void Stop()
        {
            foreach (string name in Objects)
                File.Delete(name);
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            Stop();
            this.process.WaitForExit(5000);
        }
    }
}
