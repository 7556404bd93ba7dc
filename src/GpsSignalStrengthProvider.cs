/*
 * Chooses an NMEA source when constructed, based on override flags. It wraps that source in an
 * NmeaReaderMonitor and passes each signal value on as a raw signal event and as a connection
 * status event. The flags are checked in a fixed order, so the CSV spoof wins over NMEA and KML
 * spoofing. The hardware module reader is used only when none of the flags is set. Strength
 * queries, suspend, resume and shutdown are passed straight through to the monitor.
 */
using Configuration;
using TM1.AVL;
using TM1.Interfaces;
using Logging;
using Utilities;

namespace StatusDisplay
{
    public class GpsSignalStrengthProvider : ISignalStrengthProvider
    {
        private readonly INmeaReader _nmeaReader;
        /// <summary>
        /// True for any of the three spoof readers. It gates ResetSpoof, so the hardware module
        /// reader is never reset through that method.
        /// </summary>
        private readonly bool _spoofed;
        private readonly NmeaReaderMonitor _readerMonitor;
        private static readonly Logger Log = LogManager.GetLogger("GPS");

        public event StatusChangeDelegate OnConnectionStatusChanged;
        public event SignalChangeDelegate OnSignalChanged;

        public GpsSignalStrengthProvider()
        {
            if (OverrideHelper.GetOverrideBool(OverrideHelper.SpoofGPS))
            {
                _nmeaReader = new CsvSpoofNmeaReader(CsvSpoofNmeaReader.GpsSpoofFileFullFn);
                _spoofed = true;
            }
            else if (OverrideHelper.GetOverrideBool(OverrideHelper.SpoofGPS_nmea))
            {
                _nmeaReader = new NmeaSpoofNmeaReader();
                _spoofed = true;
            }
            else if (OverrideHelper.GetOverrideBool(OverrideHelper.SpoofGPS_kml))
            {
                _nmeaReader = new KmlSpoofNmeaReader(System.IO.Path.Combine(FolderHelper.TestData, "gps.kml"), 1000, LogManager.GetLogger(typeof(KmlSpoofNmeaReader)));
                _spoofed = true;
            }
            else
            {
                _nmeaReader = new GpsModuleNmeaReader(OverrideHelper.GetOverrideBool(OverrideHelper.DumpGPS));
            }
            _readerMonitor = new NmeaReaderMonitor(_nmeaReader, _spoofed);
            _readerMonitor.OnSignalChanged += ReaderMonitorOnSignalChanged;
        }

        /// <summary>
        /// Each handler is copied to a local before the null check, so an unsubscribe between the
        /// check and the call cannot leave it null. The signal maps to a status as follows: zero or
        /// less is Disconnected, 1 to 3 is ConnectedConnecting, and 4 or more is Connected. For
        /// example, 3 gives ConnectedConnecting and 4 gives Connected.
        /// </summary>
        private void ReaderMonitorOnSignalChanged(int signal)
        {
            var ev = OnSignalChanged;
            if (ev != null)
                ev(signal);

            var osce = OnConnectionStatusChanged;
            if (osce != null)
            {
                if (signal <= 0) osce(ConnectionStatusType.Disconnected);
                else if (signal <= 3) osce(ConnectionStatusType.ConnectedConnecting);
                else osce(ConnectionStatusType.Connected);
            }
        }

        public void ResetSpoof()
        {
            if (_spoofed)
                _nmeaReader.Reset();
        }

        public int SignalStrength()
        {
            return _readerMonitor.SignalStrength;
        }

        public TM1.Interfaces.ConnectionStatusType ConnectionStatus()
        {
            return ConnectionStatusType.NotAvailable; // Unknown at present
        }

        /// <summary>
        /// The argument is ignored; the signature only lets this method be used as a callback that
        /// takes one object.
        /// </summary>
        public void ShutDown(object dummy)
        {
            Log.Debug("GPS shutting down");
            _readerMonitor.Shutdown();
            Log.Debug("GPS shut down");
        }

        public void Suspend()
        {
            _readerMonitor.Suspend();
        }

        public void Resume()
        {
            _readerMonitor.Resume();
        }
    }

}
