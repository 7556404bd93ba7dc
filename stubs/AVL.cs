// Stand-in for the maker's GPS library (TM1.AVL): NMEA readers (the GPS module, read from the port
// that the setting GpsPort names, a file or FIFO here, and spoof files replayed a position a
// second) and the monitor that turns their $GPGGA sentences into a signal.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Logging;
using TM1.Interfaces;
using Utilities;

namespace TM1.AVL
{
    public interface INmeaReader
    {
        /// <summary>
        /// The next sentence, or null when none came within about a second.
        /// </summary>
        string ReadSentence();

        /// <summary>
        /// Starts a replay again from its first position.
        /// </summary>
        void Reset();
    }

    internal static class Nmea
    {
        public static string Checksum(string body)
        {
            return body.Aggregate(0, (sum, c) => sum ^ c).ToString("X2");
        }

        /// <summary>
        /// A $GPGGA sentence for a position; a fix only when satellites are in use.
        /// </summary>
        public static string Gga(double latitude, double longitude, int satellites)
        {
            Func<double, int, string> degrees = (value, width) =>
            {
                var abs = Math.Abs(value);
                return ((int)abs).ToString(new string('0', width)) + ((abs - (int)abs) * 60).ToString("00.0000", CultureInfo.InvariantCulture);
            };
            var body = "GPGGA," + DateTime.UtcNow.ToString("HHmmss.ff", CultureInfo.InvariantCulture) + ","
                       + degrees(latitude, 2) + "," + (latitude < 0 ? "S" : "N") + ","
                       + degrees(longitude, 3) + "," + (longitude < 0 ? "W" : "E") + ","
                       + (satellites > 0 ? 1 : 0) + "," + satellites.ToString("00") + ",1.0,0.0,M,0.0,M,,";
            return "$" + body + "*" + Checksum(body);
        }
    }

    /// <summary>
    /// Replays a list of positions a position per interval, from the start again at its end and on Reset.
    /// </summary>
    public abstract class SpoofNmeaReader : INmeaReader
    {
        private readonly int _intervalMs;
        private List<string> _sentences;
        private int _next;
        private DateTime _due = DateTime.MinValue;

        protected SpoofNmeaReader(int intervalMs)
        {
            _intervalMs = intervalMs;
        }

        protected abstract List<string> Load();

        protected static bool TryNumber(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public string ReadSentence()
        {
            lock (this)
            {
                if (_sentences == null)
                    _sentences = Load();
                if (_sentences.Count == 0)
                    return null;
                var wait = _due - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                _due = DateTime.UtcNow.AddMilliseconds(_intervalMs);
                var sentence = _sentences[_next];
                _next = (_next + 1) % _sentences.Count;
                return sentence;
            }
        }

        public void Reset()
        {
            lock (this)
            {
                _next = 0;
                _due = DateTime.MinValue;
            }
        }
    }

    /// <summary>
    /// Rows of latitude,longitude,satellites.
    /// </summary>
    public class CsvSpoofNmeaReader : SpoofNmeaReader
    {
        private static readonly Logger Log = LogManager.GetLogger("GPS");
        private readonly string _path;

        public static string GpsSpoofFileFullFn
        {
            get { return Path.Combine(FolderHelper.TestData, "gps.csv"); }
        }

        public CsvSpoofNmeaReader(string path) : base(1000)
        {
            _path = path;
        }

        protected override List<string> Load()
        {
            var sentences = new List<string>();
            foreach (var line in File.ReadAllLines(_path).Where(l => l.Trim().Length > 0))
            {
                var fields = line.Split(',');
                double latitude, longitude;
                int satellites;
                if (fields.Length == 3 && TryNumber(fields[0], out latitude) && TryNumber(fields[1], out longitude) && int.TryParse(fields[2], out satellites))
                    sentences.Add(Nmea.Gga(latitude, longitude, satellites));
                else
                    Log.Warn("Skipping spoof row: " + line);
            }
            return sentences;
        }
    }

    /// <summary>
    /// The sentences of TestData/gps.nmea, a position ($GPGGA) a second.
    /// </summary>
    public class NmeaSpoofNmeaReader : SpoofNmeaReader
    {
        private static readonly Logger Log = LogManager.GetLogger("GPS");

        public NmeaSpoofNmeaReader() : base(1000)
        {
        }

        protected override List<string> Load()
        {
            var lines = File.ReadAllLines(Path.Combine(FolderHelper.TestData, "gps.nmea"));
            foreach (var line in lines.Where(l => !l.StartsWith("$")))
                Log.Warn("Skipping spoof line: " + line);
            return lines.Where(l => l.StartsWith("$GPGGA")).ToList();
        }
    }

    /// <summary>
    /// The points of a KML's coordinates. KML holds no reception data, so each point is a fix
    /// with the satellites of a good fix.
    /// </summary>
    public class KmlSpoofNmeaReader : SpoofNmeaReader
    {
        private const int GoodFixSatellites = 8;
        private readonly string _path;
        private readonly Logger _log;

        public KmlSpoofNmeaReader(string path, int intervalMs, Logger log) : base(intervalMs)
        {
            _path = path;
            _log = log;
        }

        protected override List<string> Load()
        {
            var sentences = new List<string>();
            var points = XDocument.Load(_path).Descendants().Where(e => e.Name.LocalName == "coordinates")
                .SelectMany(e => e.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            foreach (var point in points)
            {
                var fields = point.Split(',');
                double longitude, latitude;
                if (fields.Length >= 2 && TryNumber(fields[0], out longitude) && TryNumber(fields[1], out latitude))
                    sentences.Add(Nmea.Gga(latitude, longitude, GoodFixSatellites));
                else
                    _log.Warn("Skipping KML point: " + point);
            }
            return sentences;
        }
    }

    /// <summary>
    /// The GPS module: lines from the port named by the setting GpsPort; none set, no data.
    /// </summary>
    public class GpsModuleNmeaReader : INmeaReader
    {
        private static readonly Logger Log = LogManager.GetLogger("GPS");
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>(1000);
        private readonly bool _dump;

        public GpsModuleNmeaReader(bool dump)
        {
            _dump = dump;
            var port = TM1.Configuration.Application.GetApplication().Setting("GpsPort");
            if (!string.IsNullOrEmpty(port))
                new Thread(() => ReadPort(port)) { Name = "GPS port", IsBackground = true }.Start();
        }

        private void ReadPort(string port)
        {
            while (true)
            {
                try
                {
                    using (var reader = new StreamReader(port))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            _lines.TryAdd(line);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("GPS port " + port + ": " + e.Message);
                }
                Thread.Sleep(1000);
            }
        }

        public string ReadSentence()
        {
            string line;
            if (!_lines.TryTake(out line, 1000))
                return null;
            if (_dump)
                Log.Debug("NMEA: " + line);
            return line;
        }

        public void Reset()
        {
        }
    }

    /// <summary>
    /// Reads the reader's sentences on a thread: the signal is the satellites in use of a $GPGGA
    /// with a fix, else 0, and 0 after 5 s without a sentence.
    /// </summary>
    public class NmeaReaderMonitor
    {
        private const int NoDataTimeoutMs = 5000;
        private static readonly Logger Log = LogManager.GetLogger("GPS");
        private readonly INmeaReader _reader;
        private readonly Thread _thread;
        private readonly ManualResetEvent _running = new ManualResetEvent(true);
        private volatile bool _stop;
        private DateTime _lastSentence = DateTime.UtcNow;

        public event SignalChangeDelegate OnSignalChanged;

        private int _signal = -1; // none yet, so the first signal is reported

        public int SignalStrength
        {
            get { return Math.Max(_signal, 0); }
        }

        public NmeaReaderMonitor(INmeaReader reader, bool spoofed)
        {
            _reader = reader;
            _thread = new Thread(Run) { Name = spoofed ? "GPS spoof monitor" : "GPS monitor", IsBackground = true };
            _thread.Start();
        }

        private void Run()
        {
            while (!_stop)
            {
                _running.WaitOne();
                if (_stop)
                    return;
                var sentence = _reader.ReadSentence();
                if (sentence != null)
                {
                    _lastSentence = DateTime.UtcNow;
                    if (sentence.StartsWith("$GPGGA"))
                    {
                        var signal = ParseGga(sentence);
                        if (signal != null)
                            SetSignal(signal.Value);
                    }
                }
                else if ((DateTime.UtcNow - _lastSentence).TotalMilliseconds > NoDataTimeoutMs)
                {
                    SetSignal(0);
                }
            }
        }

        private static int? ParseGga(string sentence)
        {
            var star = sentence.IndexOf('*');
            var fields = (star < 0 ? sentence : sentence.Substring(0, star)).Split(',');
            int quality, satellites;
            if ((star >= 0 && sentence.Substring(star + 1).Trim() != Nmea.Checksum(sentence.Substring(1, star - 1)))
                || fields.Length < 8 || !int.TryParse(fields[6], out quality) || !int.TryParse(fields[7], out satellites))
            {
                Log.Warn("Skipping malformed sentence: " + sentence);
                return null;
            }
            return quality > 0 ? satellites : 0;
        }

        private void SetSignal(int signal)
        {
            if (signal == _signal)
                return;
            _signal = signal;
            var handler = OnSignalChanged;
            if (handler != null)
                handler(signal);
        }

        public void Suspend()
        {
            _running.Reset();
        }

        public void Resume()
        {
            _lastSentence = DateTime.UtcNow;
            _running.Set();
        }

        public void Shutdown()
        {
            _stop = true;
            _running.Set();
            _thread.Join(5000);
        }
    }
}
