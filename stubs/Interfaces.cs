// Stand-in for the maker's shared interfaces and state types (TM1.Interfaces, TM1.Interfaces.Session,
// TM1.State, TM1.Printing, Interfaces.Screens).
using System;
using System.Collections.Generic;
using Logging;

namespace TM1.Interfaces
{
    public enum ConnectionStatusType
    {
        NotAvailable,
        NotConnected,
        Disconnected,
        Connecting,
        ConnectedConnecting,
        Connected
    }

    public delegate void StatusChangeDelegate(ConnectionStatusType status);

    public delegate void SignalChangeDelegate(int signal);

    public interface IPingProvider
    {
        bool PingServer();
    }

    public interface ISignalStrengthProvider
    {
        event StatusChangeDelegate OnConnectionStatusChanged;
        event SignalChangeDelegate OnSignalChanged;
        int SignalStrength();
        ConnectionStatusType ConnectionStatus();
    }
}

namespace TM1.Interfaces.Session
{
    public enum SessionCounterKind
    {
        ConnectedToServerTime
    }

    /// <summary>
    /// Adds up the time each counter is live.
    /// </summary>
    public class SessionStats
    {
        public static readonly SessionStats Instance = new SessionStats();
        private static readonly Logger Log = LogManager.GetLogger("SessionStats");
        private readonly Dictionary<SessionCounterKind, TimeSpan> _totals = new Dictionary<SessionCounterKind, TimeSpan>();
        private readonly Dictionary<SessionCounterKind, DateTime> _liveSince = new Dictionary<SessionCounterKind, DateTime>();

        public void SetTimeSessionCounterLive(SessionCounterKind kind, bool live)
        {
            lock (_totals)
            {
                TimeSpan total;
                _totals.TryGetValue(kind, out total);
                DateTime since;
                if (_liveSince.TryGetValue(kind, out since))
                {
                    total += DateTime.UtcNow - since;
                    _liveSince.Remove(kind);
                }
                if (live)
                    _liveSince[kind] = DateTime.UtcNow;
                _totals[kind] = total;
                Log.Debug("Session counter " + kind + " live:" + live + " total:" + total);
            }
        }
    }
}

namespace TM1.State
{
    /// <summary>
    /// NotOnline is the default: no status has been had.
    /// </summary>
    public enum OnlineStatusType
    {
        NotOnline = 0,
        Online,
        DeviceOffline
    }

    public class DeviceOnlineStatus
    {
        /// <summary>
        /// Parses an OnlineStatusType name; anything else throws.
        /// </summary>
        public DeviceOnlineStatus(string serialized)
        {
            OnlineStatusType status;
            if (!Enum.TryParse(serialized, false, out status) || status.ToString() != serialized)
                throw new FormatException("Not a device status: " + serialized);
            OnlineStatus = status;
        }

        public OnlineStatusType OnlineStatus { get; private set; }
    }
}

namespace TM1.Printing
{
    [Flags]
    public enum PrinterStatusTypes : byte
    {
        None = 0,
        PrinterConnected = 1,
        PaperOut = 2
    }
}

namespace Interfaces.Screens
{
    public enum ExternalDisplayCommand
    {
        ClearAll,
        SetNextStop
    }

    public interface IExternalDisplayCoordinator
    {
        void DecodeCommand(string serialized);
        void ClearAll();
        void SetNextStop(string commonName, string descriptionText, bool isApproaching);
        void SendCommand(ExternalDisplayCommand externalDisplayCommand);
        void SetIsApproachingNextStop(bool isApproaching);
        void Shutdown();
    }
}
