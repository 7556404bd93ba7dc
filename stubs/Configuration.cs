// Stand-in for the maker's configuration libraries (Configuration, TM1.Configuration,
// SharedConfiguration): settings are the appSettings of <ExeName>.exe.config in the program's
// folder, overrides are files in the folder Overrides beside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Interfaces.Device;
using TM1.Connection;

namespace SharedConfiguration
{
    public static class Constants
    {
        public const string AppExeNameSd = "StatusDisplay";
        public const string SDCleanConfigAutosense = "CleanConfig";
    }
}

namespace Configuration
{
    /// <summary>
    /// The names of the settings; each is its own name.
    /// </summary>
    public static class CS
    {
        public const string ATRetriesPolicy = "ATRetriesPolicy";
        public const string AllowModemUSBPortReset = "AllowModemUSBPortReset";
        public const string AutoSenseRasConnections = "AutoSenseRasConnections";
        public const string CheckGPRSStatus = "CheckGPRSStatus";
        public const string CloseCommandPortAfterDial = "CloseCommandPortAfterDial";
        public const string CloseCommandPortBeforeDial = "CloseCommandPortBeforeDial";
        public const string CommsWarningAfterMins = "CommsWarningAfterMins";
        public const string ConnectionPurgeOnHangup = "ConnectionPurgeOnHangup";
        public const string ConnectionsConfigPath = "ConnectionsConfigPath";
        public const string DefaultATTimeout = "DefaultATTimeout";
        public const string DialerClearRoutes = "DialerClearRoutes";
        public const string DialerIpResortToRAS = "DialerIpResortToRAS";
        public const string DirectIpDialPause = "DirectIpDialPause";
        public const string DirectIpDialRetries = "DirectIpDialRetries";
        public const string DirectIpDialTimeout = "DirectIpDialTimeout";
        public const string DriverMessageNotificationFlashCountIntervalMs = "DriverMessageNotificationFlashCountIntervalMs";
        public const string EmergencyRebootEnabled = "EmergencyRebootEnabled";
        public const string ExtendedATTimeout = "ExtendedATTimeout";
        public const string HangupOnSuspend = "HangupOnSuspend";
        public const string KVSDbFilename = "KVSDbFilename";
        public const string LogDelay = "LogDelay";
        public const string LogSDMemoryEachNrOfSec = "LogSDMemoryEachNrOfSec";
        public const string MaxPingFails = "MaxPingFails";
        public const string No3G = "No3G";
        public const string NoAppConnectionSizeThreshold = "NoAppConnectionSizeThreshold";
        public const string PingInterval = "PingInterval";
        public const string PingTimeoutMs = "PingTimeoutMs";
        public const string RasConnection = "RasConnection";
        public const string RasConnectionTimeoutSec = "RasConnectionTimeoutSec";
        public const string RasFirstDialDelaySec = "RasFirstDialDelaySec";
        public const string RasHangupTimeoutSec = "RasHangupTimeoutSec";
        public const string RasPassword = "RasPassword";
        public const string RasRequiresUserPass = "RasRequiresUserPass";
        public const string RasUser = "RasUser";
        public const string RelyOnDialerForNetworkStatus = "RelyOnDialerForNetworkStatus";
        public const string ResetAfterNoAppConnectionMins = "ResetAfterNoAppConnectionMins";
        public const string ScStatusTimeoutMs = "ScStatusTimeoutMs";
        public const string ShowLedMirror = "ShowLedMirror";
        public const string ShowPrinterStatusIcon = "ShowPrinterStatusIcon";
        public const string SimPin = "SimPin";
        public const string SmartCardFunctionalityEnabled = "SmartCardFunctionalityEnabled";
        public const string TrustAllSSLCertificates = "TrustAllSSLCertificates";
        public const string Url_AlternativePing = "Url_AlternativePing";
        public const string UseCFUNToReset = "UseCFUNToReset";
        public const string WaitForModemPortOnResume = "WaitForModemPortOnResume";
    }

    public static class OverrideHelper
    {
        public const string SpoofGPS = "SpoofGPS";
        public const string SpoofGPS_nmea = "SpoofGPS_nmea";
        public const string SpoofGPS_kml = "SpoofGPS_kml";
        public const string DumpGPS = "DumpGPS";
        public const string Option_ShowQAScreen = "Option_ShowQAScreen";

        /// <summary>
        /// True when a file of that name is in the folder Overrides beside the program.
        /// </summary>
        public static bool GetOverrideBool(string name)
        {
            return File.Exists(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Overrides"), name));
        }
    }
}

namespace TM1.Configuration
{
    public class Application
    {
        private static Application _application;
        private static string _exeName;

        /// <summary>
        /// The live settings: changing one here changes what the program reads next.
        /// </summary>
        public Hashtable CustomizedSettings { get; private set; }

        public static string ExeName
        {
            get
            {
                var entry = System.Reflection.Assembly.GetEntryAssembly();
                return _exeName ?? (entry == null ? "" : entry.GetName().Name);
            }
            set { _exeName = value; }
        }

        public static string InitError { get; private set; }

        private Application()
        {
            CustomizedSettings = new Hashtable();
            var configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ExeName + ".exe.config");
            try
            {
                foreach (var add in XDocument.Load(configFile).Root.Elements("appSettings").Elements("add"))
                    CustomizedSettings[(string)add.Attribute("key")] = (string)add.Attribute("value");
            }
            catch (Exception e)
            {
                InitError = configFile + ": " + e.Message;
            }
        }

        public static Application GetApplication()
        {
            if (_application == null)
                _application = new Application();
            return _application;
        }

        public string Setting(string name)
        {
            return CustomizedSettings[name] as string;
        }

        public string Setting(string name, string defaultValue)
        {
            return Setting(name) ?? defaultValue;
        }

        public bool SettingBool(string name, bool defaultValue)
        {
            var value = Setting(name);
            return value == null ? defaultValue : bool.Parse(value);
        }

        public int SettingInt(string name, int defaultValue)
        {
            var value = Setting(name);
            return value == null ? defaultValue : int.Parse(value);
        }

        /// <summary>
        /// The default also stands for a value that is not a number.
        /// </summary>
        public int SettingIntSafe(string name, int defaultValue)
        {
            int value;
            return int.TryParse(Setting(name), out value) ? value : defaultValue;
        }

        public string SettingMandatory(string name)
        {
            var value = Setting(name);
            if (value == null)
                throw new KeyNotFoundException("Mandatory setting missing: " + name);
            return value;
        }

        public bool SettingMandatoryBool(string name)
        {
            return bool.Parse(SettingMandatory(name));
        }

        public int SettingMandatoryInt(string name)
        {
            return int.Parse(SettingMandatory(name));
        }

        /// <summary>
        /// Reads name@hwKind before name.
        /// </summary>
        public static bool SettingHwDependentMandatoryBool(string name, string hwKind)
        {
            var app = GetApplication();
            return bool.Parse(app.Setting(name + "@" + hwKind) ?? app.SettingMandatory(name));
        }

        /// <summary>
        /// Copies each name@hwKind of this device over name.
        /// </summary>
        public void ChangeHwDependentSettings(DeviceInfo deviceInfo)
        {
            var suffix = "@" + deviceInfo.GetHwKind();
            foreach (var key in CustomizedSettings.Keys.Cast<string>().Where(k => k.EndsWith(suffix)).ToList())
                CustomizedSettings[key.Substring(0, key.Length - suffix.Length)] = CustomizedSettings[key];
        }

        public static bool IsExtendedLoggingHttpClient
        {
            get { return GetApplication().SettingBool("ExtendedLoggingHttpClient", false); }
        }

        public static bool KVSPersistenceSetting
        {
            get { return GetApplication().SettingBool("KVSPersistence", true); }
        }

        /// <summary>
        /// Network type names separated by '|'.
        /// </summary>
        public static IList<NetworkType> NetworkTypes
        {
            get { return GetApplication().Setting("NetworkTypes", "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(t => (NetworkType)Enum.Parse(typeof(NetworkType), t, true)).ToList(); }
        }

        public static TM1.Connection.DialerKind DialerKind(TM1.Connection.DialerKind defaultKind)
        {
            var value = GetApplication().Setting("DialerKind");
            return value == null ? defaultKind : (TM1.Connection.DialerKind)Enum.Parse(typeof(TM1.Connection.DialerKind), value, true);
        }

        public static int AppAliveCheckTimeoutMs
        {
            get { return GetApplication().SettingInt("AppAliveCheckTimeoutMs", 5000); }
        }

        public static string SslCertStorePath
        {
            get { return GetApplication().Setting("SslCertStorePath", ""); }
        }

        public static string SslCertStorePassword
        {
            get { return GetApplication().Setting("SslCertStorePassword", ""); }
        }
    }
}
