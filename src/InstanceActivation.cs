using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DorteLor
{
    /// <summary>
    /// The instance of this program that already runs in this session.
    /// </summary>
    internal sealed class RunningInstance
    {
        internal int ProcessId { get; set; }
        internal string ExecutablePath { get; set; }
        internal string FileVersion { get; set; }
        internal bool DifferentExecutable { get; set; }
    }

    /// <summary>
    /// A second launch finds the running instance, lets it take the foreground and asks it to
    /// show its window through its named Show event.
    /// </summary>
    internal static class InstanceActivation
    {
        private const int AnyProcess = -1;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// Another process in this session whose executable is this program, told by the
        /// internal name it was built with, so a renamed copy or another version is found too;
        /// null when there is none. Processes that cannot be read are skipped.
        /// </summary>
        internal static RunningInstance FindExisting(string executablePath)
        {
            string ownPath = Path.GetFullPath(executablePath);
            string ownName = FileVersionInfo.GetVersionInfo(ownPath).InternalName;
            using (Process self = Process.GetCurrentProcess())
            {
                foreach (Process process in Process.GetProcesses())
                {
                    using (process)
                    {
                        try
                        {
                            if (process.Id == self.Id || process.SessionId != self.SessionId) continue;
                            string path = process.MainModule.FileName;
                            FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
                            if (!string.Equals(version.InternalName, ownName, StringComparison.OrdinalIgnoreCase)) continue;
                            return new RunningInstance
                            {
                                ProcessId = process.Id,
                                ExecutablePath = path,
                                FileVersion = version.FileVersion,
                                DifferentExecutable = !string.Equals(Path.GetFullPath(path), ownPath, StringComparison.OrdinalIgnoreCase)
                            };
                        }
                        catch (Exception) { }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lets the running instance, or any process when it is unknown, bring its window to the
        /// front.
        /// </summary>
        internal static void PermitForeground(RunningInstance existing)
        {
            AllowSetForegroundWindow(existing == null ? AnyProcess : existing.ProcessId);
        }

        /// <summary>
        /// Sets the running instance's Show event and waits until its timer has taken the
        /// auto-reset event. False when the event does not exist yet or was not taken in time.
        /// </summary>
        internal static bool SignalExisting(string applicationName, int timeoutMilliseconds)
        {
            EventWaitHandle show;
            if (!EventWaitHandle.TryOpenExisting(applicationName + ".Show", out show)) return false;
            using (show)
            {
                show.Set();
                Stopwatch waited = Stopwatch.StartNew();
                while (waited.ElapsedMilliseconds < timeoutMilliseconds)
                {
                    Thread.Sleep(50);
                    // Still signalled means not taken yet; this check took it, so it is set again.
                    if (!show.WaitOne(0)) return true;
                    show.Set();
                }
                return false;
            }
        }
    }
}
