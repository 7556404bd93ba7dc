/*
 * Listens on a named point-to-point message queue for smart card reader events and turns them into
 * LED states and reader online/offline indications on the main form. Each message is ASCII text,
 * and its first comma-separated field selects the action. Reader status messages may carry a
 * serialized status record as the second field. A timer started by Init compares the latest stored
 * record with the last reported value and indicates again only on a change, sharing
 * _statusCheckLock with the queue handler. GetService must run after frmMain.Instance exists, and
 * Init after GetService; DeInit detaches the handler, closes the queue and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Logging;
using TM1.State;
using OpenNETCF.WindowsCE.Messaging;
using System.Threading;
using OpenNETCF.Threading;
using Utilities.TimeUtils;
using Configuration;
using Utilities.Threading;
using log4net.Util;

namespace StatusDisplay
{
    public class SmartCard
    {
        private static SmartCard _instance;
        private readonly P2PMessageQueue _receiveQueueOperations;
        private volatile bool _closed = false;
        private readonly ISmartCardReaderStatusIndicator _smartCardReaderStatusIndicator;
        /// <summary>
        /// The last status record that parsed successfully. It stays null until a reader status
        /// message arrives with a parsable second field.
        /// </summary>
        private DeviceOnlineStatus _lastSCStatus;
        /// <summary>
        /// The last status value reported; the timer compares it with _lastSCStatus to detect a
        /// change.
        /// </summary>
        private OnlineStatusType _lastSCStatusVal;
        private readonly System.Threading.Timer _statusCheckTimer;
        private readonly object _statusCheckLock = new object();
        /// <summary>
        /// Holds only the main form's simulated LED set; each LED helper applies its change to
        /// every entry.
        /// </summary>
        private readonly List<ILedSet> _leds = new List<ILedSet>();
        private static readonly Logging.Logger Log = LogManager.GetLogger(typeof(SmartCard));


        private SmartCard()
        {
            // Opened for reading, with 102400 and 20 passed as the queue's size limits. Queue
            // errors are routed to LogP2PError.
            _receiveQueueOperations = new P2PMessageQueue(true, "SMARTCARDQUEUEOPERATIONS", 102400, 20, ex => LogP2PError(ex));
            _leds.Add(frmMain.Instance.GetSimulatedLed());
            _smartCardReaderStatusIndicator = frmMain.Instance;
            // Created stopped, with an Infinite due time and period; Init gives it its schedule.
            _statusCheckTimer = new Timer(CheckForStaleStatus, null, Timeout.Infinite, Timeout.Infinite);
        }

        private void LogP2PError(Exception ex)
        {
            if (_closed)
                return; // Expect P2P Exceptions ("NativeObject is unavailable!" and "Value cannot be null. Parameter name: nativeObject") when Application.Exit() executed.
            Log.Error(ex);
        }

        public static SmartCard GetService()
        {
            if (_instance == null)
                _instance = new SmartCard();
            return _instance;
        }

        public void DeInit()
        {
            try
            {
                // Set before closing, so queue errors thrown during shutdown are ignored by
                // LogP2PError instead of being logged.
                _closed = true;
                _receiveQueueOperations.DataOnQueueChanged -= QueueDataReceived;
                _receiveQueueOperations.Close();
                _statusCheckTimer.SafeStopTimer();
            }
            catch (Exception ex)
            {
                Log.Debug(ex);
            }
        }

        public void Init()
        {
            _receiveQueueOperations.DataOnQueueChanged += QueueDataReceived;
            // The setting defaults to 9000 ms. It is used as both the first delay and the period,
            // so by default a status check runs about every 9 seconds.
            var statusTimeoutMs = TM1.Configuration.Application.GetApplication().SettingInt(CS.ScStatusTimeoutMs, 9000);
            _statusCheckTimer.Change(statusTimeoutMs, statusTimeoutMs);
        }

        private void QueueDataReceived(object sender, EventArgs e)
        {
            try
            {
                var receivedMessage = new Message();
                // Reads one message per notification; any result other than OK is logged and the
                // message is skipped.
                var readWriteResultOperations = _receiveQueueOperations.Receive(receivedMessage);
                if (readWriteResultOperations == ReadWriteResult.OK)
                {
                    // Expected monitoring type messages are: cardProcessOk, cardProcessFail, readyForRead, cardPresent
                    var msgText = Encoding.ASCII.GetString(receivedMessage.MessageBytes, 0, receivedMessage.MessageBytes.Length);
                    // For example, "readerOnline,<record>" gives the type readerOnline and the
                    // record in msgParts[1]. A message with no comma is the type alone, and
                    // unknown types are ignored.
                    var msgParts = msgText.Split(',');
                    var msgType = msgParts[0];
                    switch (msgType)
                    {
                        case "cardProcessOk":
                            SetIndicatorLightSuccess();
                            break;
                        case "cardProcessFail":
                            SetIndicatorLightFail();
                            break;
                        case "readyForRead":
                            SetIndicatorLightReady(true);
                            break;
                        case "notReadyForRead":
                            SetIndicatorLightReady(false);
                            break;
                        case "cardPresent":
                            SetIndicatorLightCardPresent(true);
                            break;
                        case "cardNotPresent":
                            SetIndicatorLightCardPresent(false);
                            break;
                        case "readerOnline":
                            // The lock stops the timer from reading the record and value halfway
                            // through this update. Here the indication is sent at once, whereas
                            // the timer path sends one only on a change.
                            lock (_statusCheckLock)
                            {
                                if (msgParts.Length > 1)
                                    StoreSCStatus(msgParts[1]);
                                IndicateSmartCardReaderStatus(true);
                            }
                            break;
                        case "readerOffline":
                            lock (_statusCheckLock)
                            {
                                if (msgParts.Length > 1)
                                    StoreSCStatus(msgParts[1]);
                                IndicateSmartCardReaderStatus(false);
                            }
                            break;
                    }
                }
                else
                    Log.Error("FAIL process operations queue " + readWriteResultOperations);
            }
            catch (Exception exx)
            {
                Log.Error("FAIL process operations queue ", exx);
            }
        }

        /// <summary>
        /// If parsing fails, the previous record and value are kept, so a bad record does not
        /// change what the timer compares.
        /// </summary>
        private void StoreSCStatus(string serializedStatus)
        {
            try
            {
                _lastSCStatus = new DeviceOnlineStatus(serializedStatus);
            }
            catch (Exception ex)
            {
                Log.Error("FAIL parse device status record", ex);
                return;
            }
            _lastSCStatusVal = _lastSCStatus.OnlineStatus;
        }

        private void CheckForStaleStatus(object dummy)
        {
            bool hasChanged = false;
            bool isOnline = false;
            lock (_statusCheckLock)
            {
                // With no record yet, a value of NotOnline is replaced once by DeviceOffline and
                // reported as offline. Later ticks then see DeviceOffline and do nothing.
                if (_lastSCStatus == null)
                {
                    if (_lastSCStatusVal == OnlineStatusType.NotOnline) // No status available - RRx still in progress
                    {
                        _lastSCStatusVal = OnlineStatusType.DeviceOffline; // Ensure that application assumes device is offline.
                        hasChanged = true;
                        isOnline = false;
                    }
                }
                else
                {
                    // For example, a cached Online with a record now saying DeviceOffline gives
                    // hasChanged true and isOnline false; matching values report nothing.
                    hasChanged = _lastSCStatusVal != _lastSCStatus.OnlineStatus;
                    _lastSCStatusVal = _lastSCStatus.OnlineStatus;
                    isOnline = _lastSCStatusVal == OnlineStatusType.Online;
                }
            }
            if (hasChanged)
            {
                // Called outside the lock, so the indicator call does not hold up the queue
                // handler.
                IndicateSmartCardReaderStatus(isOnline);
            }
        }

        private void IndicateSmartCardReaderStatus(bool isOnline)
        {
            _smartCardReaderStatusIndicator.IndicateSmartCardReaderStatus(isOnline);
        }

        private void SetIndicatorLightFail()
        {
            SetLedsOff(Color.Green);
            SetLedsOn(Color.Red, TimeSpan.FromSeconds(2));
        }

        private void SetIndicatorLightSuccess()
        {
            SetLedsOn(Color.Green, TimeSpan.FromSeconds(2));
            SetLedsOff(Color.Red);
        }

        private void SetIndicatorLightReady(bool isReady)
        {
            if (isReady)
            {
                SetLedsOff(Color.Green);
                SetLedsOff(Color.Red);
            }
            else
            {
                // When not ready, both LEDs are switched on with a zero duration; when ready, both
                // are switched off.
                SetLedsOn(Color.Green, TimeSpan.Zero);
                SetLedsOn(Color.Red, TimeSpan.Zero);
            }
        }

        private void SetIndicatorLightCardPresent(bool isPresent)
        {
            if (isPresent)
            {
                SetLedsFlash(Color.Green);
                SetLedsOff(Color.Red);
            }
            else
            {
                SetLedsOff(Color.Green);
                SetLedsOff(Color.Red);
            }
        }
        /// <summary>
        /// Red maps to LED 2 and any other color maps to LED 1; SetLedsOff and SetLedsFlash repeat
        /// the same mapping.
        /// </summary>
        private void SetLedsOn(Color color, TimeSpan timeSpan)
        {
            int ledNum = 1;
            if (color == Color.Red)
                ledNum = 2;
            foreach (var ls in _leds)
                ls.SetOn(ledNum, timeSpan);
        }

        private void SetLedsOff(Color color)
        {
            int ledNum = 1;
            if (color == Color.Red)
                ledNum = 2;
            foreach (var ls in _leds)
                ls.SetOff(ledNum);
        }

        private void SetLedsFlash(Color color)
        {
            int ledNum = 1;
            if (color == Color.Red)
                ledNum = 2;
            foreach (var ls in _leds)
                ls.SetToFlash(ledNum);
        }
    }
}
