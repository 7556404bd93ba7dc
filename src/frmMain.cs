/*
 * Runs a borderless, always-on-top status strip that shows modem, GPS, smart-card, printer,
 * driver-message, power and clock indicators, and acts on messages that the TM1 application sends
 * over inter-app comms. The constructor loads settings, logging and the key-value store, lays out
 * the indicators, queues DoStartup on the thread pool and starts a background thread that polls
 * the TM1 window. DoStartup starts InitConnection at once on a PXA270 board; on other boards it
 * arms a 180 s one-shot timer, and an SDInit message can start it sooner. Either way,
 * _modemInitStarted under _initModemLock lets the connection set-up run once. Shutdown sets the
 * static IsShuttingDown flag that every waiting loop checks, then runs ShutDownWorker, which waits
 * up to 10 s for _initDone before tearing services down. Taps on the strip are forwarded to TM1 as
 * screen-touched messages carrying a short tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CodeScales.Http;
using Configuration;
using ConnectionSettings;
using Hardware;
using Interfaces.Device;
using Logging;
using Microsoft.Win32;
using modem;
using OPConfig.Utilities;
using StatusDisplay.Code;
using TM1.Configuration;
using TM1.Connection;
using TM1.Interfaces;
using TM1.Interfaces.Session;
using TM1.Packet;
using TM1.Printing;
using TM1.Screens.Shared;
using TimeSync;
using TimeSync.OpenNetCF.Net;
using Evrevex.InterApp;
using Utilities;
using Utilities.RegistryEdit;
using Utilities.Threading;
using Utilities.Windows;

namespace StatusDisplay
{
    public partial class frmMain : Form, ISmartCardReaderStatusIndicator
    {
        private static readonly Logger Log = LogManager.GetLogger(typeof (frmMain));
        private static readonly Logger HttpLog = LogManager.GetLogger("HttpClient");

        /// <summary>
        /// Assigned in the constructor before InitializeComponent, so it refers to the most
        /// recently constructed form.
        /// </summary>
        public static frmMain Instance = null;
        /// <summary>
        /// Cleared at the start of ShutDownWorker, so the teardown body runs only once even if
        /// Shutdown is reached twice.
        /// </summary>
        private bool _running = true;
        /// <summary>
        /// Window handle of TM1 as found by FindWindow. It is zero until found, and while zero
        /// CheckAppAliveWorker keeps searching instead of polling.
        /// </summary>
        private IntPtr _tm1Handle = IntPtr.Zero;
        /// <summary>
        /// Created in DoStartup on a pool thread, so it is null until then; the suspend, resume,
        /// spoof-reset and shutdown paths each check for null first.
        /// </summary>
        private GpsSignalStrengthProvider _gpsSignalStrengthProvider;
        /// <summary>
        /// Drives the three labels in the hidden external-display panel. Commands reach it through
        /// BeginInvoke, so decoding runs on the UI thread.
        /// </summary>
        private readonly StatusDisplayExternalDisplay _externalDisplay;
        /// <summary>
        /// Set when DoStartup returns early in a debug run, or when InitConnection reaches its end.
        /// EnsureInitCompleted waits on it during shutdown.
        /// </summary>
        private bool _initDone;
        /// <summary>
        /// Guards _initModemFallbackTimer and _modemInitStarted together. That way the timer
        /// callback and an SDInit message cannot both start connection set-up.
        /// </summary>
        private readonly Object _initModemLock = new Object();
        /// <summary>
        /// The initializer is overwritten in the constructor from the SmartCardFunctionalityEnabled
        /// setting.
        /// </summary>
        private readonly bool _smartCardEnabled = false;
        /// <summary>
        /// Read from the "autosense" argument only when "debug" is absent. It is passed to
        /// GetConnectionConfig for the first connection set-up.
        /// </summary>
        private readonly bool _doAutosenseArgSpecified;
        /// <summary>
        /// When false, SDPrinterStatus messages are ignored and the printer indicator stays hidden.
        /// </summary>
        private bool _showPrinterStatusIcon;
        /// <summary>
        /// A debug run skips SSL loading and connection set-up in DoStartup, and skips the
        /// ConnectionManager shutdown.
        /// </summary>
        private bool _debugRun;
        /// <summary>
        /// Counts poll cycles of CheckAppAliveWorker; the heap size is logged each time it reaches
        /// _logMemorySec. Each cycle sleeps 3 s plus the poll time, so a value of 100 logs at most
        /// once every 300 s or so.
        /// </summary>
        private int _memoryLogCounter;
        private readonly int _logMemorySec;
        /// <summary>
        /// True while an auto-sense requested by TM1 is running. It is cleared when a connection
        /// succeeds or when the dial attempts run out.
        /// </summary>
        private bool _autoSenseRequestReceived;
        /// <summary>
        /// Set to twice the number of connection names; each dial during a requested auto-sense
        /// decrements it.
        /// </summary>
        private int _autosenseConnectionAttemptCount;
        /// <summary>
        /// Built in InitConnection and read by GetConnectionConfig as the GSM ConnectionsData; it
        /// is null before the first connection set-up.
        /// </summary>
        private ConnectionsList _connections;
        /// <summary>
        /// One-shot timer that starts InitConnection after 180 s. It is created, disposed and
        /// nulled only under _initModemLock.
        /// </summary>
        private System.Threading.Timer _initModemFallbackTimer;
        /// <summary>
        /// Once set, it stays true for the life of the process, so InitConnection never runs its
        /// body a second time.
        /// </summary>
        private bool _modemInitStarted;
        /// <summary>
        /// UTC time of the first failed poll in the current run of failures. A successful poll
        /// resets it to null.
        /// </summary>
        private DateTime? _lastNonResponsive;
        /// <summary>
        /// Ensures the process and thread dump is written at most once per process lifetime.
        /// </summary>
        private bool _haveLoggedThreadDetails;

        /// <summary>
        /// The args sequence is searched for the "debug" and "autosense" flags.
        /// </summary>
        public frmMain(IEnumerable<string> args)
        {
            Instance = this;
            this.InitializeComponent();
            // Mono gives a hidden control no window, and then reports no InvokeRequired on any
            // thread; the LED mirror, in the hidden external-display panel, gets its window here so
            // that the smart-card reader's calls are marshalled to the UI thread.
            var ledMirrorWindow = this._uiLedSetMirror.Handle;
            // The labels are passed top to bottom as lines one to three of the external display.
            this._externalDisplay = new StatusDisplayExternalDisplay(new[] {lblExtDisplay1, lblExtDisplay2, lblExtDisplay3});

            // TM1 messages are dispatched by CommsMessageReceivedFromTm1. Handlers that touch
            // controls through the form (external display, departure countdown) marshal with
            // BeginInvoke.
            InterAppCommsHelper.FromTm1Reader.MessageReceived += CommsMessageReceivedFromTm1;

            // ExeName is set before the first GetApplication call. Every later setting read goes
            // through GetApplication.
            TM1.Configuration.Application.ExeName = SharedConfiguration.Constants.AppExeNameSd;
            TM1.Configuration.Application.GetApplication();

            // A load error is only logged; startup carries on with whatever settings are
            // available.
            if (!String.IsNullOrEmpty(TM1.Configuration.Application.InitError))
            {
                Log.Error("Init error:" + TM1.Configuration.Application.InitError);
            }
            
            this.SetLogDelay();

            var assem = System.Reflection.Assembly.GetExecutingAssembly();
            var version = assem.GetName().Version.ToString();
            Log.Info("Starting SD (" + version + ")");
            Log.Debug("PID:" + MemoryHelper.GetApplicationPid());

            this.LogAppSettings();

            // DefaultPorts gets its settings source before any port or device name is looked up,
            // for example in CheckRASConfig and the resume handler.
            DefaultPorts.ConfigProvider = TM1.Configuration.Application.GetApplication();

            // Extended HTTP logging is optional, but info output from HttpClient2 is always routed
            // to the "HttpClient" logger at Debug level.
            if (TM1.Configuration.Application.IsExtendedLoggingHttpClient)
            {
                HttpClient2.Logger.DebugAction = s =>  HttpLog.Debug(s);
                HttpClient2.Logger.ExtendedLogging = true;
            }
            HttpClient2.Logger.InfoAction = s => HttpLog.Debug(s);

            // The key-value store must be ready before the alive thread reads MaintenanceBootTime
            // and before the connection events write status and SIM ID.
            KeyValueStore.Init(false, TM1.Configuration.Application.KVSPersistenceSetting, TM1.Configuration.Application.GetApplication().SettingMandatory(CS.KVSDbFilename), false);

            this._smartCardEnabled = TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.SmartCardFunctionalityEnabled);

            // A debug run ignores the "autosense" argument, leaving _doAutosenseArgSpecified
            // false.
            this._debugRun = ArgsHelper.GetArgsValue(args, "debug");
            if (!this._debugRun)
            {
                this._doAutosenseArgSpecified = ArgsHelper.GetArgsValue(args, "autosense");
            }

            // The device info read here decides component width, power-status visibility, the
            // alive-poll timeout, the dialer kind and the init path in DoStartup.
            var deviceInfo = Sniffer.GetFromRegistry();
            DeviceHelper.SetInfo(deviceInfo);

            this.ConfigureDisplayComponents();
            // Runs after the indicators are laid out. The settings it changes are read later by
            // DoStartup and GetConnectionConfig.
            TM1.Configuration.Application.GetApplication().ChangeHwDependentSettings(deviceInfo);  //additionally configure settings depending on hardware
            // Startup runs on a pool thread so the constructor returns and the form can show while
            // GPS, smart card and the connection are set up.
            ThreadPoolProcessor.QueueUserWorkItem(this.DoStartup);

            // Read before the alive thread starts, since that thread compares _memoryLogCounter
            // against it.
            _logMemorySec = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.LogSDMemoryEachNrOfSec);
            // A background thread, so it does not keep the process alive after Application.Exit.
            var thread = new System.Threading.Thread(CheckAppAliveWorker) { Name = "AppAliveCheckThread", IsBackground = true };
            thread.Start();
        }

        private void LogAppSettings()
        {
            Log.Debug("Op config: " + StringUtils.HashtableToString(TM1.Configuration.Application.GetApplication().CustomizedSettings));
        }

        /// <summary>
        /// On OS major version 7 the delay is first set to 5000 ms. Because GetLogDelay then
        /// returns that value, it becomes the default when no LogDelay setting exists.
        /// </summary>
        private void SetLogDelay()
        {
            if (Environment.OSVersion.Version.Major == 7)
            {
                LogManager.SetLogDelay(5000);
            }

            LogManager.SetLogDelay(TM1.Configuration.Application.GetApplication().SettingIntSafe(CS.LogDelay, LogManager.GetLogDelay()));
        }
                     
        /// <summary>
        /// Sets kinds, visibility, width and position of each indicator from settings and device
        /// info, and subscribes their click events.
        /// </summary>
        private void ConfigureDisplayComponents()
        {
            this._uiLedSetMirror.Visible = TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.ShowLedMirror);

            this.ucModem.SetKind(ucComponent.ComponentKind.Modem, true);
            this.ucModem.SetVisible(true);
            this.ucGps.SetKind(ucComponent.ComponentKind.GPS, true);
            this.ucGps.SetVisible(true);

            if (this._smartCardEnabled)
            {
                this.ucSmartCard.SetKind(ucComponent.ComponentKind.SmartCard, true);
                this.ucSmartCard.SetVisible(true);
            }
            else
            {
                // Without a smart-card indicator, the modem indicator is the last visible one and
                // draws the closing border.
                this.ucModem.DrawRightBorder = true;
            }

            this.ucMessaging.SetKind(ucComponent.ComponentKind.DriverMessage, false);
            // Hides the driver-message indicator with zero counts, which gives it Connected status
            // until TM1 sends SDNotificationIndicator.
            this.UpdateDriverMessageIndicator(false, 0, 0); //by default, do not show
            // Set even when the smart-card indicator is hidden; the printer block below moves the
            // border to the printer when that icon is shown.
            this.ucSmartCard.DrawRightBorder = true;

            this._showPrinterStatusIcon = TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.ShowPrinterStatusIcon);
            if (this._showPrinterStatusIcon)
            {
                this.ucPrinter.SetVisible(true);
                this.ucPrinter.SetKind(ucComponent.ComponentKind.Printer, true);
                this.ucPrinter.DrawRightBorder = true;
                this.ucSmartCard.DrawRightBorder = false;
            }

            // PIC24F boards use 54 px instead of 60 px, since the power-status indicator also
            // takes room on the right.
            var componentWidth = 60;
            if (DeviceHelper.Info.PowerControl == PowerControlKind.PIC24F)
            { 
                componentWidth = 54;
            }
            this.ucMessaging.SetWidth(componentWidth);
            this.ucGps.SetWidth(componentWidth);
            this.ucModem.SetWidth(componentWidth);
            this.ucSmartCard.SetWidth(componentWidth);
            this.ucPrinter.SetWidth(componentWidth);

            // Indicators are chained left to right with a 1 px gap, starting 4 px after the logo.
            // At design size the logo ends at 49, so with width 60 the lefts are 53, 114, 175, 236
            // and 297; with width 54 they are 53, 108, 163, 218 and 273. Hidden indicators keep
            // their slot.
            this.ucMessaging.Left = this.pbLogo.Right + 4;
            this.ucGps.Left = this.ucMessaging.Right + 1;
            this.ucModem.Left = this.ucGps.Right + 1;
            this.ucSmartCard.Left = this.ucModem.Right + 1;
            this.ucPrinter.Left = this.ucSmartCard.Right + 1;

            this.ucMessaging.FlashCountIntervalMs = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.DriverMessageNotificationFlashCountIntervalMs);
            // A zero or negative interval turns count flashing off.
            this.ucMessaging.FlashCountEnabled = this.ucMessaging.FlashCountIntervalMs > 0;

            if (DeviceHelper.Info.PowerControl == PowerControlKind.PIC24F)
            {
                // The clock is moved to end 2 px before the power indicator: 452 - 123 - 2 = 327
                // at design size.
                this.ucDateTime.Left = this.ucPowerStatus.Left - this.ucDateTime.Width - 2;
                this.ucPowerStatus.Visible = true;
                this.ucPowerStatus.SetBatteryStatusKind(BatteryStatusKind.Unknown);
            }

            // Each handler forwards a tag to TM1; modem and GPS both send "gpsgprs".
            this.ucModem.Clicked += ucModem_Clicked;
            this.ucGps.Clicked += ucGps_Click;
            this.ucSmartCard.Clicked += ucSmartCard_Clicked;
            this.ucPrinter.Clicked += ucPrinter_Clicked;
            this.ucMessaging.Clicked += ucMessaging_Clicked;
        }

        /// <summary>
        /// Watches the TM1 window. Until the handle is found, it waits 60 s between FindWindow
        /// attempts; after that it polls every 3 s plus the poll time, logging heap size and a
        /// one-off process dump. It returns on shutdown, or when a maintenance boot happened less
        /// than 90 s ago.
        /// </summary>
        private void CheckAppAliveWorker()
        {
            var timeoutMs = TM1.Configuration.Application.AppAliveCheckTimeoutMs;

            // PXA270 boards get twice the configured poll timeout.
            if (DeviceHelper.Info.CpuBoard == CpuBoardKind.PXA270)
            {
                timeoutMs *= 2;
            }

            while(true)
            {
                if (_tm1Handle == IntPtr.Zero)
                {
                    // The 60 s wait is 30 sleeps of 2 s, so a shutdown is noticed within about 2
                    // s.
                    for (int i = 0; i < 30; i++)
                    {
                        System.Threading.Thread.Sleep(2000);
                        if (IsShuttingDown)
                        {
                            return;
                        }
                    }

                    // A maintenance boot time under 90 s old ends the thread for good: TM1 is then
                    // never searched for or polled.
                    var dtMaintBootTime = KeyValueStore.GetDateTime(KeyValueStore.MaintenanceBootTime);
                    if (dtMaintBootTime != null)
                    {
                        TimeSpan ts = DateTime.Now - dtMaintBootTime.Value;
                        if (ts.TotalSeconds < 90)
                        {
                            return; //we are booted into win 8, hopefully in Maintenance Mode
                        }
                    }

                    _tm1Handle = Messaging.FindWindow("TM1");    //no harm if we call this again and again
                }
                else
                {
                    int reason = 0;
                    // SendPollMessage returns false when TM1 does not answer. A non-zero reason
                    // marks a failure that came back early rather than a timeout.
                    if (!Messaging.SendPollMessage(_tm1Handle, timeoutMs, ref reason))
                    {
                        //scenario: in the process of shutting down, we get an uncaught exception in some background thread that automatically tries to recover
                        //[if you try to shut down while in such state, you'll fail]
                        //then we  get the message MessageKind.SDIsShuttingDown
                        if (IsShuttingDown)
                        {
                            return;
                        }
                     
                        if (reason != 0)
                        {
                            Log.Warn("TM1 was not responsive: " + reason);    //very quick failure
                        }
                        else
                        {
                            Log.Warn("TM1 was not responsive for (ms): " + timeoutMs);
                        }

                        // Only the first failure of a run is recorded, so the 20 s check below
                        // measures how long TM1 has been unresponsive without a break.
                        if (_lastNonResponsive == null)
                        {
                            _lastNonResponsive = DateTime.UtcNow;
                        }
                    }
                    else
                    {
                        _lastNonResponsive = null;
                    }

                    System.Threading.Thread.Sleep(3000);
                    if (IsShuttingDown)
                    {
                        return;
                    }

                    // The counter advances once per poll cycle, not once per second.
                    if (++_memoryLogCounter >= _logMemorySec)
                    {
                        _memoryLogCounter = 0;
                        // An exception while reading the heap size is swallowed so the watch loop
                        // keeps running.
                        try
                        {
                            Log.Debug("SD Managed heap: " + System.GC.GetTotalMemory(false));
                        }
                        catch (Exception)
                        {
                            //this happens due to Hardware.WriteOffsetConfiguration concurrently changing enumerated list
                        }
                        
                    }

                    // Once failures have lasted over 20 s since the first one, processes and
                    // threads are logged once. With a 5000 ms timeout and the 3 s sleep, that
                    // happens after roughly three failed cycles.
                    if (_lastNonResponsive != null)
                    {
                        if (!_haveLoggedThreadDetails)
                        {
                            if ((DateTime.UtcNow - _lastNonResponsive.Value).TotalSeconds > 20)
                            {
                                this._haveLoggedThreadDetails = true;
                                this.LogProcessDetails();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dumps processes and threads to the debug log. Errors are logged instead of thrown so the
        /// calling watch loop survives.
        /// </summary>
        private void LogProcessDetails()
        {
            try
            {
                Log.Debug("Processes:");
                Log.Debug(MemoryHelper.GetAllProcessDetails());

                Log.Debug("");
                Log.Debug("Threads:");
                Log.Debug(MemoryHelper.GetAllThreadDetails());
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Builds a fresh connection configuration from the current settings on every call. It is
        /// used for the first connection set-up, for TM1 auto-sense requests, and when a requested
        /// auto-sense has tried every connection.
        /// </summary>
        private ConnectionConfig GetConnectionConfig(bool doAutoSense, string autosenseHint)         //SD/TM bootup
        {
            // When an alternative ping URL is set, pings alternate between the time-sync provider
            // and that URL through a round-robin provider; otherwise only the time-sync provider
            // is used.
            IPingProvider pingProvider = new TimeSync.TimeSyncPingProvider();
             
            var alternativePingUrl = TM1.Configuration.Application.GetApplication().Setting(CS.Url_AlternativePing);
            if (!string.IsNullOrEmpty(alternativePingUrl))
            {
                var urlPingProvider = new SimplePingProvider(alternativePingUrl, TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.PingTimeoutMs), true);
                pingProvider = new RoundrobinPingProvider(new[] { pingProvider, urlPingProvider });
            }

            // Stays Never when the ATRetriesPolicy setting is missing or does not name an enum
            // value; the parse ignores case.
            GSMConfig.RetriesPolicy retriesPolicy = GSMConfig.RetriesPolicy.Never;
            try
            {
                retriesPolicy = (GSMConfig.RetriesPolicy)Enum.Parse(typeof(GSMConfig.RetriesPolicy), TM1.Configuration.Application.GetApplication().SettingMandatory(CS.ATRetriesPolicy), true);
            }
            catch
            {
            } //be graceful

            // GSM.ConnectionsData is _connections, so this must run after InitConnection has built
            // it. The default dialer kind passed in is RIL on Am335x boards and Standard on
            // others, and ConnectionNames comes from a '|'-separated setting.
            var configNew = new ConnectionConfig
                                {
                                    NetworkTypes = TM1.Configuration.Application.NetworkTypes,
                                    PingProvider = pingProvider,
                                    PingIntervalSec = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.PingInterval),
                                    MaxPingFails = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.MaxPingFails),
                                    NoAppConnectionSizeThreshold = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.NoAppConnectionSizeThreshold),
                                    ResetAfterNoAppConnectionMins = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.ResetAfterNoAppConnectionMins),
                                    CommsWarningAfterMins = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.CommsWarningAfterMins),
                                    GSM = new GSMConfig
                                              {
                                                    ConnectionsData = this._connections,
                                                    DialerKind = TM1.Configuration.Application.DialerKind(DeviceHelper.Info.CpuBoard == CpuBoardKind.Am335x ? TM1.Connection.DialerKind.RIL : TM1.Connection.DialerKind.Standard),
                                                    ConnectionNames = TM1.Configuration.Application.GetApplication().SettingMandatory(CS.AutoSenseRasConnections).Split('|'), //"DEFAULT CONNECTION" should be the first
                                                    DefaultConnectionName = TM1.Configuration.Application.GetApplication().Setting(CS.RasConnection),
                                                    UserName = TM1.Configuration.Application.GetApplication().Setting(CS.RasUser, String.Empty),
                                                    Password = TM1.Configuration.Application.GetApplication().Setting(CS.RasPassword, String.Empty),
                                                    SimPin = TM1.Configuration.Application.GetApplication().SettingMandatory(CS.SimPin),
                                                    RasTimeoutSec = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.RasConnectionTimeoutSec),
                                                    RasHangupTimeoutSec = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.RasHangupTimeoutSec),
                                                    RasFirstDialDelaySec = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.RasFirstDialDelaySec),
                                                    Modem = DeviceHelper.Info.Modem,
                                                    CheckGPRSStatus = TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.CheckGPRSStatus),
                                                    CloseCommandPortBeforeDial = TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.CloseCommandPortBeforeDial),
                                                    CloseCommandPortAfterDial = TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.CloseCommandPortAfterDial),
                                                    DefaultATTimeout = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.DefaultATTimeout),
                                                    ExtendedATTimeout = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.ExtendedATTimeout),
                                                    DirectIpDialTimeout = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.DirectIpDialTimeout),
                                                    DirectIpDialPause = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.DirectIpDialPause),
                                                    DirectIpDialRetries = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.DirectIpDialRetries),
                                                    RelyOnDialerForNetworkStatus = TM1.Configuration.Application.SettingHwDependentMandatoryBool(CS.RelyOnDialerForNetworkStatus, DeviceHelper.Info.GetHwKind()),
                                                    ClearRoutesBeforeDial = TM1.Configuration.Application.SettingHwDependentMandatoryBool(CS.DialerClearRoutes, DeviceHelper.Info.GetHwKind()),
                                                    CheckNDISOnStart = TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.DialerIpResortToRAS),
                                                    AllowResetUSBModemPort = TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.AllowModemUSBPortReset),
                                                    UseCFUNToReset = TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.UseCFUNToReset),
                                                    No3G = TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.No3G)
                                                }
                               };
            // Auto-sense is on when the caller asks for it, or when CheckAutoSenseNeeded finds the
            // GSM settings incomplete.
            configNew.GSM.DoAutoSense = doAutoSense || CheckAutoSenseNeeded(configNew.GSM);
            configNew.GSM.AutosenseHint = autosenseHint;
            configNew.GSM.SetRetriesPolicy(retriesPolicy);

            return configNew;
        }

        /// <summary>
        /// Returns true when there is no default connection name, or when RasRequiresUserPass is
        /// set (default false) and the user name is empty. An absent RasUser counts as empty, since
        /// it defaults to String.Empty.
        /// </summary>
        private static bool CheckAutoSenseNeeded(GSMConfig gsm)
        {
            if (String.IsNullOrEmpty(gsm.DefaultConnectionName))
            {
                Log.Debug("Auto-sense will be invoked for GPRS connection due to lack of DefaultConnectionName");
                return true;
            }

            var rasRequiresUserPass = TM1.Configuration.Application.GetApplication().SettingBool(CS.RasRequiresUserPass, false);
            if (rasRequiresUserPass && String.IsNullOrEmpty(gsm.UserName))
            {
                //Startup; All connections are requiring a username and password - but none exists, so autosenase must be performed to obtain one of these
                Log.Debug("Auto-sense has been invoked due to lack of RAS username, and settings say one is mandatory");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles one inter-app message from TM1. Parse errors in the data are not caught here, so
        /// they propagate to the comms reader. SDPower messages are not written to the debug log.
        /// </summary>
        private void CommsMessageReceivedFromTm1(MessageKind messageKind, AppKind fromApp, string data)
        {
            if (messageKind != MessageKind.SDPower)
            {
                Log.Debug("Inter app message received:" + messageKind);
            }
            
            switch (messageKind)
            {
                case MessageKind.SDInit:
                    this.InitConnection(null);
                    break;
                case MessageKind.SDShutDown:
                    this.Shutdown();
                    break;
                case MessageKind.SDNotificationIndicator:
                    // Data is "visible|unread" with an optional third "|all" part that defaults to
                    // 0; for example "True|3|5" shows the indicator with 3 unread and 5 in all.
                    var parts = data.Split('|');
                    bool visible = Convert.ToBoolean(parts[0]);
                    var unReadMsgCount = Int32.Parse(parts[1]);
                    var allMessageCount = (parts.Length > 2) ? Int32.Parse(parts[2]) : 0;
                    this.UpdateDriverMessageIndicator(visible, unReadMsgCount, allMessageCount);
                    break;
                case MessageKind.SDRequestAutosense:
                    this.ServeAutosenseRequest(data);
                    break;
                case MessageKind.SDCyclePrinterLog:
                    LogManager.Roll();

                    break;
                case MessageKind.SDPrinterStatus:
                    if (this._showPrinterStatusIcon)
                    {
                        // Data is a decimal number cut down to a byte and read as printer status
                        // flags; "257" becomes 1.
                        this.UpdatePrinterStatusIndicator((PrinterStatusTypes) (byte) int.Parse(data));
                    }
                    break;
                case MessageKind.SDPower:
                    this.UpdatePowerStatus(data);
                    break;
                case MessageKind.SDExternalIndicator :
                    // Runs asynchronously on the UI thread; this handler does not wait for it.
                    this.BeginInvoke((Action<string>)this._externalDisplay.DecodeCommand, data);
                    break;
                case MessageKind.SDResetSpoof:
                    if (this._gpsSignalStrengthProvider != null)
                        this._gpsSignalStrengthProvider.ResetSpoof();
                    break;
                case MessageKind.SDDepartureCountdown :
                    // Data must be exactly 14 digits in the given pattern, read with the invariant
                    // culture.
                    var departureTime = DateTime.ParseExact(data, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    this.BeginInvoke((Action<DateTime>)this.StartDepartureCountdown, departureTime);
                    break;
                // Suspend order: optionally suspend the connection manager, then time sync, GPS
                // and logging. Only after all of these is TM1 told that preparations are complete.
                case MessageKind.SDPreSuspend:
                    if (TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.HangupOnSuspend))
                    {
                        ConnectionManager.Instance.Suspend(30);
                    }
                    NtpService.Suspending();
                    if (this._gpsSignalStrengthProvider != null)
                        this._gpsSignalStrengthProvider.Suspend();
                    LogManager.Suspend();
                    InterAppCommsHelper.FromSdWriter.SendSuspendPreparationsComplete();
                    break;
                // Ignored during shutdown. The connection resumes here only when HangupOnSuspend
                // is set and WaitForModemPortOnResume is not; otherwise it waits for the modem's
                // SDOnResumeForDevice message.
                case MessageKind.SDOnResume:
                    if (IsShuttingDown)
                    {
                        break;
                    }
                    NtpService.Resumed();
                    if (this._gpsSignalStrengthProvider != null)
                        this._gpsSignalStrengthProvider.Resume();
                    if (TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.HangupOnSuspend))
                    {
                        if (!TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.WaitForModemPortOnResume))
                        {
                            ConnectionManager.Instance.Resume();
                        }
                    }
                    break;
                case MessageKind.SDOnResumeForDevice:
                    // Data is "deviceName|exists", with "1" meaning present. The disk's return
                    // resumes logging; the modem's return resumes the connection when
                    // HangupOnSuspend is set.
                    var deviceDetails = data.Split('|'); //device name, exists
                    if (deviceDetails[0] == DefaultPorts.DiskDeviceName() && deviceDetails[1] == "1")
                    {
                        LogManager.Resume();
                    }
                    if (deviceDetails[0] == DefaultPorts.ModemDeviceName() && deviceDetails[1] == "1")
                    {
                        if (TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.HangupOnSuspend))
                        {
                            ConnectionManager.Instance.Resume();
                        }
                    }
                    break;
                case MessageKind.SDModemConnectionHint :
                    // Data is "gprsFlag|number": "1" marks GPRS, and the integer is a CRC or SIM
                    // ID for the connection manager's failure hint.
                    var split = data.Split('|');
                    var isGPRS = split[0] == "1";
                    var hintCrcOrSimID = int.Parse(split[1]);
                    ConnectionManager.Instance.HintOnConnectionFailure(isGPRS, hintCrcOrSimID);
                    break;
                default:
                    Log.Warn("Cannot handle this inter app message kind");
                    break;
            }

            if (messageKind != MessageKind.SDPower)
            {
                Log.Debug("Inter app message processed:" + messageKind);
            }
        }

        private void StartDepartureCountdown(DateTime departureTime)
        {
            this.ucDateTime.StartDepartureCountdown(departureTime);
        }

        /// <summary>
        /// Data is "level,isUsb". USB power wins; otherwise 0 maps to Empty, 1 to 4 map to Level_1
        /// to Level_4, and 5 or more map to Level_5. So "3,False" gives Level_3, "9,False" gives
        /// Level_5, and "0,True" gives USB.
        /// </summary>
        private void UpdatePowerStatus(string data)
        { 
            var parts = data.Split(',');
            var batteryPercentage = byte.Parse(parts[0]);
            var isUSBPower = bool.Parse(parts[1]);

            var batteryStatusKind = BatteryStatusKind.Unknown;

            if (isUSBPower)
            {
                batteryStatusKind = BatteryStatusKind.USB;
            }
            else
            {
                if (batteryPercentage <= 0)                batteryStatusKind = BatteryStatusKind.Empty;
                if (batteryPercentage == 1)                batteryStatusKind = BatteryStatusKind.Level_1;
                if (batteryPercentage == 2)                batteryStatusKind = BatteryStatusKind.Level_2;
                if (batteryPercentage == 3)                batteryStatusKind = BatteryStatusKind.Level_3;
                if (batteryPercentage == 4)                batteryStatusKind = BatteryStatusKind.Level_4;
                if (batteryPercentage >= 5)                batteryStatusKind = BatteryStatusKind.Level_5;  
            }

            this.ucPowerStatus.SetBatteryStatusKind(batteryStatusKind);
        }
        
        /// <summary>
        /// Shows printer state with connection colours: a disconnected printer is NotConnected,
        /// connected with paper out is Connecting, and connected otherwise is Connected.
        /// </summary>
        private void UpdatePrinterStatusIndicator(PrinterStatusTypes printerStatus)
        {
            ConnectionStatusType status = ConnectionStatusType.NotConnected; //default to printer offline
            if ((printerStatus & PrinterStatusTypes.PrinterConnected) == PrinterStatusTypes.PrinterConnected)
            {
                //the printer connected
                status = ConnectionStatusType.Connected;

                if ((printerStatus & PrinterStatusTypes.PaperOut) == PrinterStatusTypes.PaperOut)
                {
                    //paper out - show it
                    status = ConnectionStatusType.Connecting;  
                }
            }

            this.ucPrinter.SetStatus(status);
        }

        /// <summary>
        /// Unread messages take priority over pending ones. For example (true, 2, 5) gives
        /// NotConnected, (true, 0, 5) gives Connecting, and (true, 0, 0) gives Connected; the
        /// pending flag goes along as the second argument.
        /// </summary>
        private void UpdateDriverMessageIndicator(bool visible, int unreadMsgCount, int pendingMessageCount)
        {
            ucMessaging.SetVisible(visible);
            ucMessaging.SetCount(unreadMsgCount);
            var hasMessages = pendingMessageCount > 0;

            if (unreadMsgCount > 0)
            {
                ucMessaging.SetStatus(ConnectionStatusType.NotConnected, hasMessages);      //whatever count comes first
            }
            else if (pendingMessageCount > 0)
            {
                ucMessaging.SetStatus(ConnectionStatusType.Connecting, hasMessages);
            }
            else
            {
                ucMessaging.SetStatus(ConnectionStatusType.Connected, hasMessages);
            }
        }

        /// <summary>
        /// The static flag is set first so every waiting loop and handler stops taking new work.
        /// ShutDownWorker runs on its own thread, which is passed with 60000 ms to
        /// ThreadUtils.KillThread, and then the message loop is ended.
        /// </summary>
        private void Shutdown()
        {
            IsShuttingDown = true;
            var thread = new System.Threading.Thread(ShutDownWorker) { Name = "ShutDownWorker", IsBackground = true };
            thread.Start();
            ThreadUtils.KillThread(thread, 60000);
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Static and shared across all threads. Loops poll it between short sleeps, and
        /// Form_Closing checks it so a later close does not start a second shutdown.
        /// </summary>
        private static bool IsShuttingDown { get; set; }
        
        /// <summary>
        /// Runs on a pool thread; any exception is logged and ends startup at that point. The
        /// object argument is unused.
        /// </summary>
        private void DoStartup(object o)
        {
            try
            {
                if (IsShuttingDown)
                {
                    return;
                }

                Log.Info("Initting GPS");
                this._gpsSignalStrengthProvider = new GpsSignalStrengthProvider();
                this.ucGps.SetSignalProvider(this._gpsSignalStrengthProvider);

                if (this._smartCardEnabled)
                {
                    Log.Info("[SC] Initting Status Handler");
                    SmartCard.GetService().Init();
                }

                // A debug run stops here with _initDone set, so no connection is ever set up.
                if (this._debugRun)
                {
                    this._initDone = true;
                    return;
                }

                //init SSL certs
                try
                {
                    Log.Debug("START load SSL certs");
                    CodeScales.Http.HttpClient.InitSSL(TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.TrustAllSSLCertificates),
                                                       TM1.Configuration.Application.SslCertStorePath, 
                                                       TM1.Configuration.Application.SslCertStorePassword);
                    Log.Debug("END load SSL certs");
                }
                catch (Exception e)
                {
                    Log.Error("FAIL load root certificates", e);
                }

                // PXA270 boards set up the connection at once on this thread. Other boards wait up
                // to 180000 ms for an SDInit message, with the one-shot timer (infinite period) as
                // the fallback.
                if (DeviceHelper.Info.CpuBoard == CpuBoardKind.PXA270)
                {
                    this.InitConnection(null);
                }
                else
                {
                   // Creating the timer under the lock keeps InitConnection and
                   // DisposeModemFallbackTimer from seeing a half-assigned field.
                   lock (this._initModemLock)
                   {
                       this._initModemFallbackTimer = new System.Threading.Timer(this.InitConnection, null, 180000, System.Threading.Timeout.Infinite);
                   }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// The unused parameter lets this method serve as the timer callback. The first caller
        /// wins: the lock disposes any pending timer and sets _modemInitStarted, so a second call
        /// from the timer or from SDInit returns at once.
        /// </summary>
        private void InitConnection(object dummy)
        {
            lock (this._initModemLock)
            {
                this.DisposeModemFallbackTimer();

                if (this._modemInitStarted)
                {
                    return;
                }

                this._modemInitStarted = true;
            }

            // _modemInitStarted is already set, so a call that stops here during shutdown also
            // blocks any later set-up.
            if (IsShuttingDown)
            {
                return;
            }

            Log.Info("Initting Connection");

            // Without a ConnectionsConfigPath setting the default connection list is used;
            // otherwise it is loaded from that path.
            var connectionConfig = TM1.Configuration.Application.GetApplication().Setting(CS.ConnectionsConfigPath);
            if (String.IsNullOrEmpty(connectionConfig))
            {
                this._connections = ConnectionSettings.ConnectionsList.Create();
            }
            else
            {
                Log.Debug("Using connection config in " + connectionConfig);
                this._connections = ConnectionSettings.ConnectionsList.Create(connectionConfig);
            }

            // The connections are written and flushed to the registry before CheckRASConfig reads
            // the modem registry entry.
            this._connections.SetAllInRegistry();
            RegistryUtils.DoFlushRegistry();
        
            CheckRASConfig();

            //these events are for SD UI
            ConnectionManager.Instance.OnConnectionStatusChanged += Instance_OnConnectionStatusChanged;
            ConnectionManager.Instance.OnDialing += Instance_OnDialing;

            //existing connection ui stuff
            ucModem.SetSignalProvider(ConnectionManager.Instance);
            // Lets the connection manager purge HTTP connections here and in TM1 when it switches
            // modems.
            ConnectionManager.Instance.CloseAllSocketsDelegate = CloseAllSockets;

            if(IsShuttingDown)
            {
                return;
            }

            // The first set-up passes the command-line auto-sense flag and no hint.
            var config = this.GetConnectionConfig(this._doAutosenseArgSpecified, null);
            ConnectionManager.Instance.Init(config);

            if(IsShuttingDown)
            {
                return;
            }

            // For GPRS the SIM ID is read before dialing. With a failing modem this blocks for up
            // to 11 waits of 30 s, about 330 s.
            if (config.NetworkTypes.Contains(NetworkType.Gprs))
            {
                this.ReadSimId();
            }

            ConnectionManager.Instance.DialConnection();

            // Only a set-up that reaches this line marks init done. Early returns on shutdown
            // leave EnsureInitCompleted to give up after its 10 s wait.
            this._initDone = true;
        }

        /// <summary>
        /// won't hurt if the timer is fired from a thread ThreadPoolTimer
        /// </summary>
        private void DisposeModemFallbackTimer()
        {
            // The lock is re-entrant, so this also works when called from inside InitConnection's
            // locked block. Dispose errors are swallowed, and the field is always nulled.
            lock (this._initModemLock)
            {
                if (this._initModemFallbackTimer != null)
                {
                    try
                    {
                        this._initModemFallbackTimer.Dispose();
                    }
                    catch
                    { }
                    this._initModemFallbackTimer = null;
                }
            }
        }

        /// <summary>
        /// Purges only when forced or when ConnectionPurgeOnHangup is set. It empties this
        /// process's HTTP pool and asks TM1 to close its sockets too.
        /// </summary>
        private void CloseAllSockets(bool force)      //when switching modems
        {
            if (!force && !TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.ConnectionPurgeOnHangup))
            {
                return;
            }

            HttpClient.PurgeConnectionPool();
            InterAppCommsHelper.FromSdWriter.SendCloseAllSockets();
        }

        /// <summary>
        /// Only for the Fallback modem kind: checks that the HayesCompat registry entry exists and
        /// that its Port matches DefaultPorts.ModemMain. It only logs warnings and changes nothing.
        /// </summary>
        private void CheckRASConfig()
        {
            //arguably skipping this check is more clean, but we avoid changing flow while we do not in full control of TM1/SDs rollout
            if (DeviceHelper.Info.Modem != ModemKind.Fallback)
            {
                return;
            }

            //we use artificial settings
            try
            {
                using (var modem = Registry.LocalMachine.OpenSubKey(@"ExtModems\HayesCompat"))
                {
                    if (modem == null)
                    {
                        Log.Warn("Modem registry entry is missing");
                        return;
                    }

                    if ((string)modem.GetValue("Port") != DefaultPorts.ModemMain())
                    {
                        Log.Warn("Modem registry entry is corrupt");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("Couldn't check RAS registry settings", e);
            }
        }

        /// <summary>
        /// Stores each dialed connection name in the key-value store. During a requested
        /// auto-sense, every dial uses up one attempt, and when none remain TM1 is sent "fail" and
        /// the configuration reverts to one without auto-sense.
        /// </summary>
        private void Instance_OnDialing(string connectionName)
        {
            KeyValueStore.SetStringAsSecondary(KeyValueStore.AutoSenseRas, connectionName); 

            if (this._autoSenseRequestReceived)
            {
                // With 3 connection names the count starts at 6, so the sixth dial ends the
                // requested auto-sense.
                if (--this._autosenseConnectionAttemptCount <= 0)
                {
                    this._autoSenseRequestReceived = false;
                    Log.Debug("Cancelling requested Auto-sense - enumerated all connections");
                    InterAppCommsHelper.FromSdWriter.SendAutosense("fail");
                    ConnectionManager.Instance.RequestConfigRefresh(this.GetConnectionConfig(false, null));
                }
            }
        }

        /// <summary>
        /// Stores each status as text. A Connected status during a requested auto-sense cancels the
        /// pending configuration refresh, since a working connection was found.
        /// </summary>
        private void Instance_OnConnectionStatusChanged(ConnectionStatusType status)
        {
            KeyValueStore.SetStringAsSecondary(KeyValueStore.ConnectionStatus, status.ToString());

            if (status == ConnectionStatusType.Connected)
            {
                if (this._autoSenseRequestReceived)
                {
                    this._autoSenseRequestReceived = false;
                    Log.Debug("Cancelling requested Auto-sense - found good connection");
                    ConnectionManager.Instance.CancelConfigRefreshRequest();
                }
            }

            // The connected-time counter runs only while the status is Connected.
            SessionStats.Instance.SetTimeSessionCounterLive(SessionCounterKind.ConnectedToServerTime, status == ConnectionStatusType.Connected);   //still kind of arbitrary, but should not change even if we dial to server directly, because there is implicit monitoring

        }

        /// <summary>
        /// Does nothing when already connected; no reply is sent to TM1 in that case. The
        /// clean-config hint restarts the connection manager with a clean configuration, waiting up
        /// to 60000 ms for shutdown. Any other hint asks for an auto-sense refresh, or replies
        /// "invalid" when the built configuration fails validation.
        /// </summary>
        private void ServeAutosenseRequest(string hint)
        {
            if (ConnectionManager.Instance.ConnectionStatus() != ConnectionStatusType.Connected)
            {
                if (hint == SharedConfiguration.Constants.SDCleanConfigAutosense)
                {
                    Log.Warn("Running CoonectionManager on clean config");
                    ConnectionManager.Instance.ShutDown(60000);
                    ConnectionManager.Instance.Init(ConnectionConfig.GetCleanConnectionConfig());
                    ConnectionManager.Instance.DialConnection();
                }
                else
                {
                    var connectionConfig = GetConnectionConfig(true, hint);
                    if (connectionConfig.Validate())
                    {
                        Log.Debug("Auto-sense has been requested");
                        this._autoSenseRequestReceived = true;
                        // Two dials are allowed per connection name; 4 names give 8 attempts
                        // before Instance_OnDialing reports "fail".
                        this._autosenseConnectionAttemptCount = connectionConfig.GSM.ConnectionNames.Count*2; //2 retries for each
                        ConnectionManager.Instance.RequestConfigRefresh(connectionConfig);
                    }
                    else
                    {
                        Log.Warn("Unable to accept auto-sense request due to faulty configuration");
                        InterAppCommsHelper.FromSdWriter.SendAutosense("invalid");
                    }
                }
            }
        }

        private void ReadSimId()
        {
            int retries = 0;
            string luckySimId = null;
            // Loops until a SIM ID is stored, an empty one when there is no modem. A ModemException
            // waits 30 s and retries, up to 12 failures in all. A shutdown request or shutdown
            // flag ends the loop without storing anything.
            while (luckySimId == null)
            {
                string resultingSimId = null;
                try
                {
                    resultingSimId = ConnectionManager.Instance.GetSimId();  //when no modem, will return string.Empty, if issue then will throw something 
                }
                catch (ShutdownRequestedException)
                {
                    break;
                }
                catch (ModemException e)  //do not try constantly in case of no SIM
                {
                    Log.Debug("Error reading SIM ID: " + e.Message);
                    // retries goes 0 to 10 before a wait, and at the 12th failure it is 11, so the
                    // loop gives up after 11 waits.
                    if (retries++ > 10)
                    {
                        Log.Error("Can't read SIM ID after 10 tries - giving up!");
                        break;
                    }
                    // Each wait is 20 sleeps of 1.5 s, 30 s in all, so a shutdown is noticed
                    // within 1.5 s.
                    for(int i =0; i< 20; i++)  //30 sec //softer scheme than 1*30
                    {
                        System.Threading.Thread.Sleep(1500);
                        if (IsShuttingDown)
                        {
                            return;
                        }
                    }

                    continue;
                }

                if (IsShuttingDown)
                {
                    break;
                }

                Log.Debug("Setting SimId " + resultingSimId);
                // A missing modem stores an empty SIM ID, which still ends the loop.
                KeyValueStore.SetStringAsSecondary("SIMID", resultingSimId);
                luckySimId = resultingSimId;
            }
        }

        /// <summary>
        /// Tears down services in order: detach from TM1 messages, wait for init, queue the GPS
        /// shutdown, stop the connection manager, then time sync, smart card, key-value store and
        /// logging. Errors are logged, and TM1 is told the app is ending in every case.
        /// </summary>
        private void ShutDownWorker()
        {
            if(!this._running)
            {
                return;
            }

            this._running = false;

            Log.Debug("Shutting down");
            try
            {
                // Detaching first stops new TM1 messages from starting work while services are
                // shut down.
                InterAppCommsHelper.FromTm1Reader.MessageReceived -= CommsMessageReceivedFromTm1;
                this.EnsureInitCompleted();
                if (this._gpsSignalStrengthProvider != null)
                {
                    // The GPS shutdown is queued on the pool and not waited for.
                    ThreadPoolProcessor.QueueUserWorkItem(this._gpsSignalStrengthProvider.ShutDown);
                }
                if (!this._debugRun)
                {
                    ucModem.Running = false;
                    // The connection manager gets the ping timeout plus 5 s; a 10000 ms ping
                    // timeout allows 15000 ms.
                    var shutdownTimeoutMs = TM1.Configuration.Application.GetApplication().SettingMandatoryInt(CS.PingTimeoutMs) + 5000;
                    ConnectionManager.Instance.ShutDown(shutdownTimeoutMs);
                }

                NtpService.ShutDown();
                Log.Debug("Timesync shutdown");
                if (this._smartCardEnabled)
                {
                    SmartCard.GetService().DeInit();
                    Log.Debug("SC deinit");
                }

                // The key-value store and logging are shut down last, so the earlier steps can
                // still write status and log lines.
                KeyValueStore.ShutDown();

                Log.Info("Shut down");
                LogManager.ShutDown();
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            
            // Sent outside the try block so TM1 hears that the app is ending even if a teardown
            // step threw.
            InterAppCommsHelper.FromSdWriter.SendAppEnding();
            InterAppCommsHelper.CloseSd();
        }

        /// <summary>
        /// Disposes any pending fallback timer so it cannot start connection set-up, then waits at
        /// most 10 one-second steps for _initDone.
        /// </summary>
        private void EnsureInitCompleted()
        {
            this.DisposeModemFallbackTimer();
            for(int t =10; !this._initDone && t > 0; t--)
            {
                System.Threading.Thread.Sleep(1000);
                Log.Debug("Waiting for init to abort so we can shut down (" + t + ")");
            }
        }

        private void Form_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Skipped when Shutdown is already running, so closing the form does not start a
            // second shutdown.
            if (!IsShuttingDown)
                this.Shutdown();
        }

        /// <summary>
        /// Gets sim simulator for TM1 HP graphical console
        /// </summary>
        public ILedSet GetSimulatedLed()
        {
            // Returns the LED mirror control, which is visible only when ShowLedMirror is set.
            return this._uiLedSetMirror;
        }

        public void IndicateSmartCardReaderStatus(bool isOnline)
        {
            // Online maps to Connected and offline to NotConnected.
            ucSmartCard.SetStatus(isOnline ? ConnectionStatusType.Connected : ConnectionStatusType.NotConnected);
        }

        private DateTime _lastLogoTouch = DateTime.MinValue;
        private int _logoTouches = 0;
        /// <summary>
        /// With the QA-screen override on, each tap toggles the external-display debug panel. Taps
        /// less than 3 s apart build a count, and a longer gap resets it to 0. The first tap of a
        /// series leaves 0, so the 22nd quick tap makes the count 21 and triggers an emergency
        /// reboot; each further quick tap triggers it again. Every tap is also forwarded as "logo".
        /// </summary>
        private void pbLogo_Click(object sender, EventArgs e)
        {
            if (Configuration.OverrideHelper.GetOverrideBool(Configuration.OverrideHelper.Option_ShowQAScreen))
            {
                this.pnlExternalDisplay.Visible = !this.pnlExternalDisplay.Visible;
                Log.Debug("External displays debug visible:" + this.pnlExternalDisplay.Visible);
                if (this.pnlExternalDisplay.Visible)
                {
                    this.pnlExternalDisplay.BringToFront();
                }
            }

            // _lastLogoTouch starts at DateTime.MinValue, so the first tap after start always
            // resets the count.
            if ((DateTime.UtcNow - this._lastLogoTouch).TotalSeconds < 3)
            { 
                this._logoTouches++;
            }
            else
            {
                this._logoTouches = 0;
            }
            this._lastLogoTouch = DateTime.UtcNow;
            if (this._logoTouches > 20)
            {
                this.DoEmergencyReboot();
            }

            this.SendScreenTouchedToTm1("logo");
        }

        /// <summary>
        /// Runs on the UI thread. When EmergencyRebootEnabled is off it only logs. Otherwise it
        /// paints the please-wait label, blocks for 8 s, then asks the power micro to reset the
        /// device over I2C, logging any failure.
        /// </summary>
        private void DoEmergencyReboot()
        {
            Log.Error("Emergency user reboot requested");

            if (!TM1.Configuration.Application.GetApplication().SettingMandatoryBool(CS.EmergencyRebootEnabled))
            {
                Log.Error("SKIP Emergency user reboot (config)");
                return;
            }


            //then ask power micro for reboot
            this.lblPleaseWait.Visible = true;
            // The repaint must happen before the 8 s sleep, because the blocked UI thread cannot
            // paint during it.
            this.Refresh();
            System.Threading.Thread.Sleep(8000);

            try
            {
                I2C.Init(DeviceHelper.Info.CpuBoard);
                PowerMicro.ResetDevice();
            }
            catch (Exception e)
            {
                Log.Error("FAIL emergency user reboot", e);
            }
        }

        /// <summary>
        /// Taps on the form background, the LED mirror and the external-display panel forward a
        /// null tag; the clock forwards "time".
        /// </summary>
        private void frmMain_Click(object sender, EventArgs e)
        {
            this.SendScreenTouchedToTm1(null);
        }

        private void _uiLedSetMirror_Click(object sender, EventArgs e)
        {
            this.SendScreenTouchedToTm1(null);
        }

        private void pnlExternalDisplay_Click(object sender, EventArgs e)
        {
            this.SendScreenTouchedToTm1(null);
        }

        private void ucDateTime1_Click(object sender, EventArgs e)
        {
            this.SendScreenTouchedToTm1("time");
        }

        private void ucMessaging_Clicked()
        {
            this.SendScreenTouchedToTm1("drivermessage");
        }

        private void ucGps_Click()
        {
            this.SendScreenTouchedToTm1("gpsgprs");
        }

        private void ucModem_Clicked()
        {
            this.SendScreenTouchedToTm1("gpsgprs");
        }

        private void ucPrinter_Clicked()
        {
            this.SendScreenTouchedToTm1("printer");
        }

        private void ucSmartCard_Clicked()
        {
            this.SendScreenTouchedToTm1("smartcard");
        }

        private void SendScreenTouchedToTm1(string data)
        {
            InterAppCommsHelper.FromSdWriter.SendScreenTouched(data);
        }
    }
}
