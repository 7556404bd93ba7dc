// Stand-in for the maker's Utilities libraries (Utilities, .Threading, .TimeUtils, .RegistryEdit,
// .Windows) and OPConfig.Utilities, on .NET and Linux: the key-value store is a file of
// "key=value" lines, TM1's window is a process of that name in /proc.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Utilities
{
    public static class KeyValueStore
    {
        public const string MaintenanceBootTime = "MaintenanceBootTime";
        public const string AutoSenseRas = "AutoSenseRas";
        public const string ConnectionStatus = "ConnectionStatus";

        private static readonly object Lock = new object();
        private static Dictionary<string, string> _values = new Dictionary<string, string>();
        private static string _fileName;
        private static bool _persist;

        /// <summary>
        /// Loads the store file (relative names are beside the program) unless clearStore; with
        /// persist each change is written back.
        /// </summary>
        public static void Init(bool clearStore, bool persist, string fileName, bool readOnly)
        {
            lock (Lock)
            {
                _fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                _persist = persist && !readOnly;
                _values = new Dictionary<string, string>();
                if (!clearStore && File.Exists(_fileName))
                {
                    foreach (var line in File.ReadAllLines(_fileName))
                    {
                        var eq = line.IndexOf('=');
                        if (eq > 0)
                            _values[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                }
            }
        }

        public static void SetStringAsSecondary(string key, string value)
        {
            lock (Lock)
            {
                _values[key] = value;
                if (_persist)
                    Write();
            }
        }

        public static DateTime? GetDateTime(string key)
        {
            lock (Lock)
            {
                string value;
                DateTime result;
                if (_values.TryGetValue(key, out value) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                    return result;
                return null;
            }
        }

        public static void ShutDown()
        {
            lock (Lock)
            {
                if (_persist)
                    Write();
            }
        }

        private static void Write()
        {
            File.WriteAllLines(_fileName, _values.Select(kv => kv.Key + "=" + kv.Value));
        }
    }

    public static class MemoryHelper
    {
        public static int GetApplicationPid()
        {
            return Process.GetCurrentProcess().Id;
        }

        public static string GetAllProcessDetails()
        {
            var text = new StringBuilder();
            foreach (var p in Process.GetProcesses().OrderBy(p => p.Id))
            {
                try { text.AppendLine(p.Id + " " + p.ProcessName + " threads:" + p.Threads.Count + " memory:" + p.WorkingSet64); }
                catch (Exception) { text.AppendLine(p.Id + " (gone)"); }
            }
            return text.ToString();
        }

        public static string GetAllThreadDetails()
        {
            var text = new StringBuilder();
            foreach (ProcessThread t in Process.GetCurrentProcess().Threads)
                text.AppendLine(t.Id + " " + t.ThreadState + " cpu:" + t.TotalProcessorTime);
            return text.ToString();
        }
    }

    public static class FolderHelper
    {
        public static string TestData
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData"); }
        }
    }
}

namespace OPConfig.Utilities
{
    public static class StringUtils
    {
        public static string HashtableToString(Hashtable table)
        {
            return string.Join("; ", table.Keys.Cast<object>().Select(k => k + "=" + table[k]).OrderBy(s => s, StringComparer.Ordinal));
        }
    }
}

namespace Utilities.Threading
{
    public static class ThreadPoolProcessor
    {
        public static void QueueUserWorkItem(WaitCallback work)
        {
            ThreadPool.QueueUserWorkItem(work);
        }
    }

    public static class ThreadUtils
    {
        /// <summary>
        /// Waits up to timeoutMs for the thread to end, then aborts it.
        /// </summary>
        public static void KillThread(Thread thread, int timeoutMs)
        {
            if (!thread.Join(timeoutMs))
                thread.Abort();
        }
    }
}

namespace Utilities.TimeUtils
{
    public static class TimerExtensions
    {
        public static void SafeStopTimer(this System.Threading.Timer timer)
        {
            try
            {
                timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}

namespace Utilities.RegistryEdit
{
    public static class RegistryUtils
    {
        public static void DoFlushRegistry()
        {
            Registry.LocalMachine.Flush();
        }
    }
}

namespace Utilities.Windows
{
    /// <summary>
    /// A window here is a process: its handle is the process id.
    /// </summary>
    public static class Messaging
    {
        public static IntPtr FindWindow(string name)
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid))
                    continue;
                try
                {
                    if (File.ReadAllText(Path.Combine(dir, "comm")).Trim() == name)
                        return new IntPtr(pid);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// True while the process runs; a stopped one fails after timeoutMs with reason 0, a gone
        /// one fails at once with reason 1.
        /// </summary>
        public static bool SendPollMessage(IntPtr handle, int timeoutMs, ref int reason)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                var state = ProcessState(handle.ToInt32());
                if (state == null)
                {
                    reason = 1;
                    return false;
                }
                if (state != "T" && state != "t")
                    return true;
                if (DateTime.UtcNow >= deadline)
                {
                    reason = 0;
                    return false;
                }
                Thread.Sleep(100);
            }
        }

        private static string ProcessState(int pid)
        {
            try
            {
                // The state follows the command name in parentheses.
                var stat = File.ReadAllText("/proc/" + pid + "/stat");
                var state = stat.Substring(stat.LastIndexOf(')') + 2, 1);
                return state == "Z" || state == "X" ? null : state;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
