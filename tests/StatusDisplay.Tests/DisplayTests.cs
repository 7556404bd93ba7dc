/*
 * Drives the program's main form in this process through Sd. Each test sends TM1 messages into the
 * TM1ToSD queue and then polls, through Wait.Field reflection, private fields of the indicator
 * controls such as _status, _count and _kind until they show the message's effect. The tests cover
 * the notification, printer, battery, external display and countdown indicators, malformed
 * messages and screen touches. Log cycling uses SdProcess instead, because it checks the log files
 * the program writes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TM1.Interfaces;
using TM1.Screens.Shared;
using Xunit;

namespace StatusDisplay.Tests
{
    public class DisplayTests
    {
        /// <summary>
        /// Returns a condition for Wait.For. It reads the control's private _status again on each
        /// call, so it sees updates made on the UI thread after the message is handled.
        /// </summary>
        private static Func<bool> Shows(Control control, ConnectionStatusType status)
        {
            return () => (ConnectionStatusType)Wait.Field(control, "_status") == status;
        }

        [Fact]
        public void TheNotificationIndicatorShowsUnreadThenPendingMessages()
        {
            using (var sd = new Sd())
            {
                var messaging = sd.Get<ucComponent>("ucMessaging");
                Assert.False(messaging.Visible);
                Assert.True(messaging.FlashCountEnabled);
                Assert.Equal(500, messaging.FlashCountIntervalMs);

                // The fields are visible|unread|pending. With 3 unread and 5 pending the indicator
                // shows NotConnected with the count 3; 0 unread and 2 pending gives Connecting;
                // nothing left gives Connected; false hides it.
                sd.Send("SDNotificationIndicator|true|3|5");
                Assert.True(Wait.For(Shows(messaging, ConnectionStatusType.NotConnected)));
                Assert.True(messaging.Visible);
                // Read on the form's UI thread, InvokeRequired being false shows the indicator's
                // window was created on that thread.
                Assert.False((bool)sd.Form.Invoke((Func<bool>)(() => messaging.InvokeRequired)), "its window is not the UI thread's");
                Assert.Equal(3, Wait.Field(messaging, "_count"));

                sd.Send("SDNotificationIndicator|true|0|2");
                Assert.True(Wait.For(Shows(messaging, ConnectionStatusType.Connecting)));
                sd.Send("SDNotificationIndicator|true|0|0");
                Assert.True(Wait.For(Shows(messaging, ConnectionStatusType.Connected)));
                sd.Send("SDNotificationIndicator|false|0|0");
                Assert.True(Wait.For(() => !messaging.Visible));
            }
        }

        [Fact]
        public void ThePrinterIndicatorShowsConnectedPaperOutAndOffline()
        {
            using (var sd = new Sd(new { ShowPrinterStatusIcon = true }))
            {
                var printer = sd.Get<ucComponent>("ucPrinter");
                Assert.True(printer.Visible);
                // Status 1 maps to Connected, 3 to Connecting and 0 to NotConnected.
                sd.Send("SDPrinterStatus|1");
                Assert.True(Wait.For(Shows(printer, ConnectionStatusType.Connected)));
                sd.Send("SDPrinterStatus|3");
                Assert.True(Wait.For(Shows(printer, ConnectionStatusType.Connecting)));
                sd.Send("SDPrinterStatus|0");
                Assert.True(Wait.For(Shows(printer, ConnectionStatusType.NotConnected)));
            }
        }

        [Fact]
        public void AHiddenPrinterIconIgnoresPrinterStatus()
        {
            using (var sd = new Sd(new { ShowPrinterStatusIcon = false }))
            {
                var printer = sd.Get<ucComponent>("ucPrinter");
                sd.Send("SDPrinterStatus|1");
                // The wait for the processed log line matters here. Without it the assertions
                // below could run before the message is handled and pass whether or not it is
                // ignored.
                Assert.True(Wait.For(() => Sd.Logged("Inter app message processed:SDPrinterStatus")));
                Assert.False(printer.Visible);
                Assert.Equal(ConnectionStatusType.NotAvailable, Wait.Field(printer, "_status"));
            }
        }

        [Fact]
        public void APic24fDeviceShowsTheBatteryLevelUsbAndEmpty()
        {
            // The device registry value PowerControl=PIC24F turns on the battery indicator and
            // changes the layout checked next: the indicator sits 2 pixels right of the clock, and
            // the GPS indicator is 54 wide.
            using (var sd = new Sd(device: "PowerControl=PIC24F"))
            {
                var power = sd.Get<ucPowerStatus>("ucPowerStatus");
                Assert.True(power.Visible);
                Assert.Equal(power.Left - 2, sd.Get<Control>("ucDateTime").Right);
                Assert.Equal(54, sd.Get<Control>("ucGps").Width);

                // Each payload is level,usb. Level 3 maps to Level_3 and level 0 to Empty, while
                // usb true gives USB even with level 2. The payload is also the assertion message,
                // so a failure names its step.
                foreach (var step in new[] { Tuple.Create("3,false", BatteryStatusKind.Level_3), Tuple.Create("0,false", BatteryStatusKind.Empty), Tuple.Create("2,true", BatteryStatusKind.USB) })
                {
                    sd.Send("SDPower|" + step.Item1);
                    Assert.True(Wait.For(() => (BatteryStatusKind)Wait.Field(power, "_kind") == step.Item2), step.Item1);
                }
            }
        }

        [Fact]
        public void TheExternalDisplayPanelMirrorsNextStopClearAndOtherText()
        {
            // The Option_ShowQAScreen override file makes the external display panel available.
            using (var sd = new Sd(overrides: "Option_ShowQAScreen"))
            {
                var labels = new[] { "lblExtDisplay1", "lblExtDisplay2", "lblExtDisplay3" }.Select(sd.Get<Label>).ToArray();
                // SetNextStop puts the first field in label 1, "Approaching" in label 2 and the
                // second field in label 3.
                sd.Send("SDExternalIndicator|SetNextStop|Main Street|Stop 12|True");
                Assert.True(Wait.For(() => labels[2].Text == "Stop 12"));
                Assert.Equal("Main Street", labels[0].Text);
                Assert.Equal("Approaching", labels[1].Text);

                sd.Send("SDExternalIndicator|ClearAll");
                Assert.True(Wait.For(() => labels.All(l => l.Text == "")));
                // Text that is not a known command is shown in the first label.
                sd.Send("SDExternalIndicator|Out of service");
                Assert.True(Wait.For(() => labels[0].Text == "Out of service"));

                var panel = sd.Get<Panel>("pnlExternalDisplay");
                // Click runs synchronously on the UI thread through Invoke, so Visible can be
                // checked right away without Wait; each click on the logo toggles the panel.
                sd.Click("pbLogo");
                Assert.True(panel.Visible);
                sd.Click("pbLogo");
                Assert.False(panel.Visible);
            }
        }

        [Fact]
        public void TheDepartureCountdownShowsItsBandThenTheClockOncePast()
        {
            using (var sd = new Sd())
            {
                var clock = sd.Get<ucDateTime>("ucDateTime");
                Func<string, object> field = name => Wait.Field(clock, name);
                Func<object> image = () => ((PictureBox)field("pictureBox1")).Image;

                // The deadline is sent as local time in yyyyMMddHHmmss. Forty seconds ahead is
                // expected to show the _3 image with its own back color and lblTime2 visible. The
                // null check keeps a null image from matching a null field before the first
                // update.
                sd.Send("SDDepartureCountdown|" + DateTime.Now.AddSeconds(40).ToString("yyyyMMddHHmmss"));
                Assert.True(Wait.For(() => image() != null && image() == field("_3"), 7000));
                Assert.Equal(Color.FromArgb(0xe7, 0xa8, 0x21), clock.BackColor);
                Assert.True(((Label)field("lblTime2")).Visible);

                // Ninety seconds ahead switches to the _noentry image and another back color.
                sd.Send("SDDepartureCountdown|" + DateTime.Now.AddSeconds(90).ToString("yyyyMMddHHmmss"));
                Assert.True(Wait.For(() => image() == field("_noentry"), 7000));
                Assert.Equal(Color.FromArgb(0xe7, 0x49, 0x21), clock.BackColor);

                // Once the deadline has passed, the clock label returns and the countdown label is
                // hidden.
                sd.Send("SDDepartureCountdown|" + DateTime.Now.AddSeconds(-1).ToString("yyyyMMddHHmmss"));
                Assert.True(Wait.For(() => ((Label)field("lblTime")).Visible, 7000));
                Assert.False(((Label)field("lblTime2")).Visible);
                // The label shows HH:mm. Both the current minute and the minute six seconds
                // earlier are accepted, in case the minute changed between the display update and
                // this check.
                Assert.Contains(((Label)field("lblTime")).Text, new[] { DateTime.Now, DateTime.Now.AddSeconds(-6) }.Select(t => t.ToString("HH:mm")));
            }
        }

        [Fact]
        public void MistakesInTm1sMessagesAreLoggedAndTheBarGoesOn()
        {
            using (var sd = new Sd())
            {
                // Four bad messages come before one good one. Queue files are read in name order,
                // so the good message taking effect shows that handling went on after each
                // failure.
                sd.Send("SDPower|x");
                sd.Send("SDDepartureCountdown|tomorrow");
                sd.Send("SDIsShuttingDown");
                sd.Send("NoSuchKind|1");
                sd.Send("SDNotificationIndicator|true|1|0");
                Assert.True(Wait.For(() => sd.Get<ucComponent>("ucMessaging").Visible));
                Assert.True(Sd.Logged("FAIL handling inter app message SDPower|x"));
                Assert.True(Sd.Logged("FAIL handling inter app message SDDepartureCountdown|tomorrow"));
                // SDIsShuttingDown is a known kind that this handler cannot handle, so it gets its
                // own log line, unlike the unknown NoSuchKind.
                Assert.True(Sd.Logged("Cannot handle this inter app message kind"));
                Assert.True(Sd.Logged("Unknown inter app message kind: NoSuchKind"));
            }
        }

        [Fact]
        public void EachTouchTellsTm1WhatWasTouched()
        {
            using (var sd = new Sd(new { ShowPrinterStatusIcon = true, SmartCardFunctionalityEnabled = true }))
            {
                var touched = new[] { "pbLogo", "ucDateTime", "ucMessaging", "ucGps", "ucModem", "ucPrinter", "ucSmartCard", "pnlExternalDisplay" };
                foreach (var control in touched)
                    sd.Click(control);
                // Raises the protected OnClick of the form itself, a touch on no control, on the
                // UI thread.
                sd.Form.Invoke((Action)(() => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(sd.Form, new object[] { EventArgs.Empty })));

                // Eight controls plus the form give nine messages, in the order of the queue file
                // names. ucGps and ucModem both report gpsgprs, and both the panel and the form
                // report an empty detail.
                Assert.Equal(new[] { "logo", "time", "drivermessage", "gpsgprs", "gpsgprs", "printer", "smartcard", "", "" }.Select(d => "ScreenTouched|" + d), sd.Sent());
            }
        }

        [Fact]
        public void CyclingThePrinterLogStartsANewFileAndKeepsTheOld()
        {
            using (var sd = new SdProcess())
            {
                sd.Start();
                Assert.True(Wait.For(() => sd.Log.Contains("Starting SD ("), 20000));
                sd.Send("SDCyclePrinterLog");
                // Cycling renames the current log to a StatusDisplay.log.* file and starts a new
                // one. The old file keeps the startup line, and the new log lacks it.
                Assert.True(Wait.For(() => Directory.GetFiles(sd.App, "StatusDisplay.log.*").Length == 1));
                var old = File.ReadAllText(Directory.GetFiles(sd.App, "StatusDisplay.log.*")[0]);
                Assert.Contains("Starting SD (", old);
                Assert.True(Wait.For(() => sd.Log.Contains("Inter app message processed:SDCyclePrinterLog")));
                Assert.DoesNotContain("Starting SD (", sd.Log);
            }
        }
    }
}
