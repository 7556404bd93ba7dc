// Stand-in for the maker's connection libraries (TM1.Connection, ConnectionSettings, TimeSync,
// CodeScales.Http): the modem's dialer is a thread that "dials" a connection name and keeps the
// link up while real HTTP pings to the configured servers succeed. The modem's signal and SIM
// are registry values under HKLM\Hardware\Modem (no key: no modem); RAS entries go under
// HKLM\Comm\RasBook.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Linq;
using CodeScales.Http;
using Interfaces.Device;
using Logging;
using Microsoft.Win32;
using modem;
using TM1.Interfaces;
using Utilities.Threading;

namespace CodeScales.Http
{
    public class HttpLogger
    {
        public Action<string> DebugAction { get; set; }
        public Action<string> InfoAction { get; set; }
        public bool ExtendedLogging { get; set; }
    }

    public static class HttpClient2
    {
        public static readonly HttpLogger Logger = new HttpLogger();

        /// <summary>
        /// One request; the response (any status) or null when none came within the timeout.
        /// </summary>
        internal static HttpWebResponse Send(string method, string url, int timeoutMs)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = request.ReadWriteTimeout = timeoutMs;
            request.ConnectionGroupName = HttpClient.ConnectionGroup;
            HttpClient.Used(request.ServicePoint);
            Log(Logger.InfoAction, method + " " + url);
            try
            {
                var response = (HttpWebResponse)request.GetResponse();
                Log(Logger.InfoAction, method + " " + url + ": " + (int)response.StatusCode);
                if (Logger.ExtendedLogging)
                    Log(Logger.DebugAction, response.Headers.ToString());
                return response;
            }
            catch (WebException e)
            {
                Log(Logger.InfoAction, method + " " + url + ": " + e.Status);
                return e.Response as HttpWebResponse;
            }
        }

        private static void Log(Action<string> action, string text)
        {
            if (action != null)
                action(text);
        }
    }

    public static class HttpClient
    {
        private static readonly Logger Log = LogManager.GetLogger("HttpClient");
        private static readonly HashSet<ServicePoint> ServicePoints = new HashSet<ServicePoint>();
        private static readonly X509Certificate2Collection TrustedRoots = new X509Certificate2Collection();
        private static int _pool;

        internal static string ConnectionGroup
        {
            get { return "pool" + _pool; }
        }

        internal static void Used(ServicePoint servicePoint)
        {
            lock (ServicePoints)
                ServicePoints.Add(servicePoint);
        }

        /// <summary>
        /// Trusts every certificate, or those whose chain ends at a root in the store file.
        /// </summary>
        public static void InitSSL(bool trustAll, string storePath, string password)
        {
            if (!string.IsNullOrEmpty(storePath))
                TrustedRoots.Import(storePath, password, X509KeyStorageFlags.DefaultKeySet);
            Log.Info("SSL: trust all " + trustAll + ", " + TrustedRoots.Count + " root certificates");
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                trustAll || errors == System.Net.Security.SslPolicyErrors.None
                || chain.ChainElements.Cast<X509ChainElement>().Any(e => TrustedRoots.Find(X509FindType.FindByThumbprint, e.Certificate.Thumbprint, false).Count > 0);
        }

        /// <summary>
        /// Closes the pooled connections; the next request opens a new one.
        /// </summary>
        public static void PurgeConnectionPool()
        {
            lock (ServicePoints)
            {
                var old = ConnectionGroup;
                Interlocked.Increment(ref _pool);
                foreach (var servicePoint in ServicePoints)
                    servicePoint.CloseConnectionGroup(old);
            }
            Log.Info("Connection pool purged");
        }
    }
}

namespace TimeSync
{
    /// <summary>
    /// Pings the time server named by the setting TimeServerUrl: good when it answers with a Date header.
    /// </summary>
    public class TimeSyncPingProvider : IPingProvider
    {
        public bool PingServer()
        {
            var app = TM1.Configuration.Application.GetApplication();
            using (var response = HttpClient2.Send("HEAD", app.SettingMandatory("TimeServerUrl"), app.SettingInt(Configuration.CS.PingTimeoutMs, 10000)))
                return response != null && response.Headers[HttpResponseHeader.Date] != null;
        }
    }
}

namespace TimeSync.OpenNetCF.Net
{
    public static class NtpService
    {
        private static readonly Logger Log = LogManager.GetLogger("NtpService");

        private static string _state;

        private static void SetState(string state)
        {
            _state = state;
            Log.Info("Time sync " + _state);
        }

        public static void Suspending() { SetState("suspended"); }
        public static void Resumed() { SetState("running"); }
        public static void ShutDown() { SetState("stopped"); }
    }
}

namespace ConnectionSettings
{
    /// <summary>
    /// The RAS entries of an XML file: Connection elements, each with a Name and its values.
    /// </summary>
    public class ConnectionsList
    {
        private const string RasBookKey = @"Comm\RasBook";
        private readonly List<XElement> _entries;

        private ConnectionsList(string path)
        {
            _entries = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)).Root.Elements("Connection").ToList();
        }

        public static ConnectionsList Create()
        {
            return new ConnectionsList("Connections.xml");
        }

        public static ConnectionsList Create(string path)
        {
            return new ConnectionsList(path);
        }

        public void SetAllInRegistry()
        {
            foreach (var entry in _entries)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(RasBookKey + "\\" + (string)entry.Attribute("Name")))
                {
                    foreach (var value in entry.Attributes().Where(a => a.Name != "Name"))
                        key.SetValue(value.Name.LocalName, value.Value);
                }
            }
        }
    }
}

namespace TM1.Connection
{
    public enum DialerKind
    {
        Standard,
        RIL
    }

    public enum NetworkType
    {
        Gprs,
        Lan
    }

    public delegate void DialingDelegate(string connectionName);

    /// <summary>
    /// One HTTP GET of the URL: good on a success status.
    /// </summary>
    public class SimplePingProvider : IPingProvider
    {
        private static readonly Logger Log = LogManager.GetLogger("Ping");
        private readonly string _url;
        private readonly int _timeoutMs;
        private readonly bool _logResult;

        public SimplePingProvider(string url, int timeoutMs, bool logResult)
        {
            _url = url;
            _timeoutMs = timeoutMs;
            _logResult = logResult;
        }

        public bool PingServer()
        {
            using (var response = HttpClient2.Send("GET", _url, _timeoutMs))
            {
                var ok = response != null && (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
                if (_logResult)
                    Log.Debug("Ping " + _url + ": " + ok);
                return ok;
            }
        }
    }

    public class GSMConfig
    {
        public enum RetriesPolicy
        {
            Never,
            Once,
            Always
        }

        public ConnectionSettings.ConnectionsList ConnectionsData { get; set; }
        public DialerKind DialerKind { get; set; }
        public IList<string> ConnectionNames { get; set; }
        public string DefaultConnectionName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string SimPin { get; set; }
        public int RasTimeoutSec { get; set; }
        public int RasHangupTimeoutSec { get; set; }
        public int RasFirstDialDelaySec { get; set; }
        public ModemKind Modem { get; set; }
        public bool CheckGPRSStatus { get; set; }
        public bool CloseCommandPortBeforeDial { get; set; }
        public bool CloseCommandPortAfterDial { get; set; }
        public int DefaultATTimeout { get; set; }
        public int ExtendedATTimeout { get; set; }
        public int DirectIpDialTimeout { get; set; }
        public int DirectIpDialPause { get; set; }
        public int DirectIpDialRetries { get; set; }
        public bool RelyOnDialerForNetworkStatus { get; set; }
        public bool ClearRoutesBeforeDial { get; set; }
        public bool CheckNDISOnStart { get; set; }
        public bool AllowResetUSBModemPort { get; set; }
        public bool UseCFUNToReset { get; set; }
        public bool No3G { get; set; }
        public bool DoAutoSense { get; set; }
        public string AutosenseHint { get; set; }
        internal RetriesPolicy ATRetries { get; private set; }

        public void SetRetriesPolicy(RetriesPolicy policy)
        {
            ATRetries = policy;
        }

        /// <summary>
        /// The names dialled in turn: every auto-sense name, else the default one.
        /// </summary>
        internal IList<string> DialNames()
        {
            return DoAutoSense ? ConnectionNames : new[] { DefaultConnectionName };
        }
    }

    public class ConnectionConfig
    {
        private static readonly Logger Log = LogManager.GetLogger("ConnectionConfig");

        public IList<NetworkType> NetworkTypes { get; set; }
        public IPingProvider PingProvider { get; set; }
        public int PingIntervalSec { get; set; }
        public int MaxPingFails { get; set; }
        public int NoAppConnectionSizeThreshold { get; set; }
        public int ResetAfterNoAppConnectionMins { get; set; }
        public int CommsWarningAfterMins { get; set; }
        public GSMConfig GSM { get; set; }

        /// <summary>
        /// A config can dial when it has a ping, positive ping timings and a name for each dial.
        /// </summary>
        public bool Validate()
        {
            var names = GSM == null ? null : GSM.DialNames();
            var valid = PingProvider != null && PingIntervalSec > 0 && MaxPingFails > 0
                        && names != null && names.Count > 0 && names.All(n => !string.IsNullOrEmpty(n));
            if (!valid)
                Log.Warn("Connection config is not valid");
            return valid;
        }

        public static ConnectionConfig GetCleanConnectionConfig()
        {
            return new ConnectionConfig
            {
                NetworkTypes = new List<NetworkType> { NetworkType.Gprs },
                PingProvider = new TimeSync.TimeSyncPingProvider(),
                PingIntervalSec = 30,
                MaxPingFails = 3,
                GSM = new GSMConfig { DoAutoSense = true, ConnectionNames = new List<string> { "DEFAULT CONNECTION" }, DefaultConnectionName = "DEFAULT CONNECTION" }
            };
        }
    }

    /// <summary>
    /// Dials a name, then pings every PingIntervalSec: a good ping is Connected, MaxPingFails
    /// failures in a row (or a hang-up) drop the link and the next name is dialled.
    /// </summary>
    public class ConnectionManager : ISignalStrengthProvider
    {
        private const string ModemKey = @"Hardware\Modem";
        public static readonly ConnectionManager Instance = new ConnectionManager();
        private static readonly Logger Log = LogManager.GetLogger("ConnectionManager");
        private readonly object _lock = new object();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private ConnectionConfig _config;
        private ConnectionConfig _refreshConfig;
        private Thread _thread;
        private volatile bool _stop;
        private volatile bool _hangup;
        private DateTime _suspendedUntil = DateTime.MinValue;
        private ConnectionStatusType _status = ConnectionStatusType.NotConnected;
        private int _signal;
        private int _nameIndex = -1;

        public event StatusChangeDelegate OnConnectionStatusChanged;
        public event SignalChangeDelegate OnSignalChanged;
        public event DialingDelegate OnDialing;

        public Action<bool> CloseAllSocketsDelegate { get; set; }

        public void Init(ConnectionConfig config)
        {
            lock (_lock)
            {
                _config = config;
                _refreshConfig = null;
                _nameIndex = -1;
                _stop = false;
            }
        }

        public void DialConnection()
        {
            lock (_lock)
            {
                if (_thread != null)
                    return;
                _stop = false;
                _thread = new Thread(DialWorker) { Name = "Dialer", IsBackground = true };
                _thread.Start();
            }
        }

        /// <summary>
        /// The config is taken at the next dial.
        /// </summary>
        public void RequestConfigRefresh(ConnectionConfig config)
        {
            lock (_lock)
                _refreshConfig = config;
        }

        public void CancelConfigRefreshRequest()
        {
            lock (_lock)
                _refreshConfig = null;
        }

        public void HintOnConnectionFailure(bool isGprs, int crcOrSimId)
        {
            Log.Info("Connection failure hint (GPRS " + isGprs + ", " + crcOrSimId + "): hanging up");
            HangUp();
        }

        /// <summary>
        /// Hangs up and dials again after seconds, or at Resume.
        /// </summary>
        public void Suspend(int seconds)
        {
            lock (_lock)
                _suspendedUntil = DateTime.UtcNow.AddSeconds(seconds);
            Log.Info("Suspended");
            HangUp();
        }

        public void Resume()
        {
            lock (_lock)
                _suspendedUntil = DateTime.MinValue;
            Log.Info("Resumed");
            _wake.Set();
        }

        public void ShutDown(int timeoutMs)
        {
            Thread thread;
            lock (_lock)
            {
                thread = _thread;
                _thread = null;
                _stop = true;
            }
            _wake.Set();
            if (thread != null)
                ThreadUtils.KillThread(thread, timeoutMs);
            Log.Info("Shut down");
        }

        public string GetSimId()
        {
            if (_stop)
                throw new ShutdownRequestedException();
            using (var key = Registry.LocalMachine.OpenSubKey(ModemKey))
            {
                if (key == null)
                    return string.Empty; // no modem
                var simId = key.GetValue("SimId") as string;
                if (string.IsNullOrEmpty(simId))
                    throw new ModemException("No SIM");
                return simId;
            }
        }

        public int SignalStrength()
        {
            return Convert.ToInt32(ModemValue("SignalQuality") ?? 0);
        }

        public ConnectionStatusType ConnectionStatus()
        {
            return _status;
        }

        private static object ModemValue(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ModemKey))
                return key == null ? null : key.GetValue(name);
        }

        private void HangUp()
        {
            _hangup = true;
            _wake.Set();
        }

        private void DialWorker()
        {
            while (!_stop)
            {
                if (WaitWhileSuspended())
                    return;
                ConnectionConfig config;
                string name;
                lock (_lock)
                {
                    if (_refreshConfig != null)
                    {
                        Log.Info("Taking the refreshed config");
                        _config = _refreshConfig;
                        _refreshConfig = null;
                        _nameIndex = -1;
                    }
                    config = _config;
                    var names = config.GSM.DialNames();
                    _nameIndex = _nameIndex < 0 && config.GSM.DoAutoSense ? Math.Max(0, names.IndexOf(config.GSM.AutosenseHint)) : (_nameIndex + 1) % names.Count;
                    name = names[_nameIndex];
                }
                _hangup = false;
                Log.Info("Dialling " + name + " (AT retries " + config.GSM.ATRetries + ")");
                var dialing = OnDialing;
                if (dialing != null)
                    dialing(name);
                SetStatus(ConnectionStatusType.Connecting);
                KeepLinkUp(config);
            }
        }

        /// <returns>true when stopped while waiting</returns>
        private bool WaitWhileSuspended()
        {
            while (!_stop)
            {
                TimeSpan wait;
                lock (_lock)
                    wait = _suspendedUntil - DateTime.UtcNow;
                if (wait <= TimeSpan.Zero)
                    return false;
                _wake.WaitOne(wait);
            }
            return true;
        }

        private void KeepLinkUp(ConnectionConfig config)
        {
            var fails = 0;
            while (!_stop && !_hangup)
            {
                bool ok;
                try
                {
                    ok = config.PingProvider.PingServer();
                }
                catch (Exception e)
                {
                    Log.Warn("Ping failed", e);
                    ok = false;
                }
                if (_stop || _hangup)
                    break;
                UpdateSignal();
                if (ok)
                {
                    fails = 0;
                    SetStatus(ConnectionStatusType.Connected);
                }
                else if (++fails >= config.MaxPingFails)
                {
                    Log.Warn("Link lost after " + fails + " failed pings");
                    break;
                }
                _wake.WaitOne(config.PingIntervalSec * 1000);
            }
            SetStatus(ConnectionStatusType.NotConnected);
            if (_stop)
                return;
            var closeAllSockets = CloseAllSocketsDelegate;
            if (closeAllSockets != null)
                closeAllSockets(false);
            _wake.WaitOne(config.PingIntervalSec * 1000); // the modem rests before the next dial
        }

        private void UpdateSignal()
        {
            var signal = SignalStrength();
            if (signal == _signal)
                return;
            _signal = signal;
            var handler = OnSignalChanged;
            if (handler != null)
                handler(signal);
        }

        private void SetStatus(ConnectionStatusType status)
        {
            if (status == _status)
                return;
            _status = status;
            Log.Info("Connection status " + status);
            var handler = OnConnectionStatusChanged;
            if (handler != null)
                handler(status);
        }
    }
}
