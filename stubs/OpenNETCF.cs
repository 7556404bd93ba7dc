// Stand-in for OpenNETCF (OpenNETCF.Threading, OpenNETCF.WindowsCE.Messaging): a named mutex kept
// as a pid file and point-to-point message queues kept as folders of message files under the
// temp folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace OpenNETCF.Threading
{
    public class NamedMutex
    {
        /// <summary>
        /// The owner is the process whose id is in <temp>/<name>.pid; createdNew is false while it lives.
        /// </summary>
        public NamedMutex(bool initiallyOwned, string name, out bool createdNew)
        {
            // initiallyOwned is ignored and nothing is owned, unlike OpenNETCF's NamedMutex, which
            // wraps a Windows CE named mutex that the calling thread owns when initiallyOwned is
            // true and the mutex is newly created.
            var pidFile = Path.Combine(Path.GetTempPath(), name + ".pid");
            var ownPid = Process.GetCurrentProcess().Id;
            while (true)
            {
                try
                {
                    using (var stream = new FileStream(pidFile, FileMode.CreateNew, FileAccess.Write))
                    using (var writer = new StreamWriter(stream))
                        writer.Write(ownPid);
                    createdNew = true;
                    return;
                }
                catch (IOException) when (File.Exists(pidFile))
                {
                    int ownerPid;
                    if (int.TryParse(File.ReadAllText(pidFile).Trim(), out ownerPid) && ownerPid != ownPid && IsAlive(ownerPid))
                    {
                        createdNew = false;
                        return;
                    }
                    File.Delete(pidFile); // left by a process that has ended
                }
            }
        }

        private static bool IsAlive(int pid)
        {
            return pid > 0 && Directory.Exists("/proc/" + pid);
        }
    }
}

namespace OpenNETCF.WindowsCE.Messaging
{
    public enum ReadWriteResult
    {
        OK,
        Timeout,
        InsufficientBuffer
    }

    public class Message
    {
        public Message() { }

        public Message(byte[] bytes)
        {
            MessageBytes = bytes;
        }

        public byte[] MessageBytes { get; set; }
    }

    /// <summary>
    /// The queue is the folder <temp>/<name>; one message is one file, the oldest name first.
    /// Names starting with '.' are messages still being written.
    /// </summary>
    public class P2PMessageQueue
    {
        private const int PollIntervalMs = 100;
        private readonly string _folder;
        private readonly int _maxMessageLength;
        private readonly Action<Exception> _onError;
        private volatile bool _closed;
        private int _sent;

        public event EventHandler DataOnQueueChanged;

        public P2PMessageQueue(bool forReading, string name, int maxMessageLength, int maxMessages, Action<Exception> onError)
        {
            _folder = Path.Combine(Path.GetTempPath(), name);
            _maxMessageLength = maxMessageLength;
            _onError = onError;
            Directory.CreateDirectory(_folder);
            if (forReading)
                new Thread(Poll) { Name = "P2P " + name, IsBackground = true }.Start();
        }

        private string[] Pending()
        {
            return Directory.GetFiles(_folder).Where(f => !Path.GetFileName(f).StartsWith(".")).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        private void Poll()
        {
            while (!_closed)
            {
                try
                {
                    var handler = DataOnQueueChanged;
                    if (handler != null && Pending().Length > 0)
                    {
                        handler(this, EventArgs.Empty);
                        continue;
                    }
                }
                catch (Exception e)
                {
                    if (_onError != null)
                        _onError(e);
                }
                Thread.Sleep(PollIntervalMs);
            }
        }

        public ReadWriteResult Receive(Message message)
        {
            var oldest = Pending().FirstOrDefault();
            if (oldest == null)
                return ReadWriteResult.Timeout;
            var bytes = File.ReadAllBytes(oldest);
            File.Delete(oldest);
            if (bytes.Length > _maxMessageLength)
                return ReadWriteResult.InsufficientBuffer;
            message.MessageBytes = bytes;
            return ReadWriteResult.OK;
        }

        /// <summary>
        /// Send always returns OK and checks neither the message length nor maxMessages, unlike a
        /// Windows CE point-to-point queue, whose write fails for a message longer than the maximum
        /// length and cannot complete at once while the queue is full.
        /// </summary>
        public ReadWriteResult Send(Message message)
        {
            var name = DateTime.UtcNow.Ticks.ToString("D20") + "-" + Process.GetCurrentProcess().Id + "-" + Interlocked.Increment(ref _sent).ToString("D6");
            var temp = Path.Combine(_folder, "." + name);
            File.WriteAllBytes(temp, message.MessageBytes);
            File.Move(temp, Path.Combine(_folder, name));
            return ReadWriteResult.OK;
        }

        public void Close()
        {
            _closed = true;
        }
    }
}
