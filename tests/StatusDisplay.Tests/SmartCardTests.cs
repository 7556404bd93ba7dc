/*
 * Drives the status display's smart card handling end to end. Each test builds an Sd from an
 * anonymous configuration object and drops text messages into the SMARTCARDQUEUEOPERATIONS folder
 * under Sd.Temp through Send. It then polls with Wait.For until the screen reacts. The LED test
 * reads the BackColor of two panels in the LED mirror. The status tests read the ucSmartCard
 * component's _status field through Shows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TM1.Interfaces;
using TM1.Screens.Shared;
using Xunit;

namespace StatusDisplay.Tests
{
    public class SmartCardTests
    {
        /// <summary>
        /// All tests share this one queue folder under Sd.Temp, and the message text is the whole
        /// command, such as cardPresent or readerOnline,Online.
        /// </summary>
        private static void Send(string message)
        {
            Wait.Drop(Path.Combine(Sd.Temp, "SMARTCARDQUEUEOPERATIONS"), message);
        }

        [Fact]
        public void TheLedsLightGreenForOkRedForFailAndFlashGreenForACard()
        {
            using (var sd = new Sd(new { SmartCardFunctionalityEnabled = true, ShowLedMirror = true }))
            {
                // The mirror is read here because ShowLedMirror is set; its two panels are reached
                // by their private field names through Wait.Field.
                var mirror = sd.Get<UcLedSetMirror>("_uiLedSetMirror");
                var led1 = (Panel)Wait.Field(mirror, "uiLight1");
                var led2 = (Panel)Wait.Field(mirror, "uiLight2");

                Send("cardProcessOk");
                Assert.True(Wait.For(() => led1.BackColor == Color.Green));
                Assert.Equal(Color.Black, led2.BackColor);
                // The 3000 ms limit gives the 2 s green period a second of slack, and the LED must
                // turn black again with no further message.
                Assert.True(Wait.For(() => led1.BackColor == Color.Black, 3000), "green for 2 s");

                Send("cardProcessFail");
                Assert.True(Wait.For(() => led2.BackColor == Color.Red));
                Assert.Equal(Color.Black, led1.BackColor);
                Assert.True(Wait.For(() => led2.BackColor == Color.Black, 3000), "red for 2 s");

                Send("cardPresent");
                // Flashing is proved by a green, black, green sequence with each change seen
                // within 1000 ms, unlike the steady colours above.
                Assert.True(Wait.For(() => led1.BackColor == Color.Green) && Wait.For(() => led1.BackColor == Color.Black, 1000) && Wait.For(() => led1.BackColor == Color.Green, 1000), "flashing");
                Assert.Equal(Color.Black, led2.BackColor);
                Send("cardNotPresent");
                Send("notReadyForRead");
                // After cardNotPresent and notReadyForRead, LED 1 ends green and LED 2 ends red at
                // the same time.
                Assert.True(Wait.For(() => led1.BackColor == Color.Green && led2.BackColor == Color.Red));
                // The 600 ms pause spans more than one flash step, so colours that still hold
                // afterwards are steady, not blinking.
                System.Threading.Thread.Sleep(600);
                Assert.True(led1.BackColor == Color.Green && led2.BackColor == Color.Red, "on until changed");
                Send("readyForRead");
                Assert.True(Wait.For(() => led1.BackColor == Color.Black && led2.BackColor == Color.Black));
            }
        }

        /// <summary>
        /// Returns a predicate rather than a value, so Wait.For can poll it, or it can be called
        /// once with () for a single check.
        /// </summary>
        private static Func<bool> Shows(Sd sd, ConnectionStatusType status)
        {
            return () => (ConnectionStatusType)Wait.Field(sd.Get<ucComponent>("ucSmartCard"), "_status") == status;
        }

        [Fact]
        public void TheReadersStatusMessagesSetItsIndicator()
        {
            // The 60000 ms status timeout keeps the no-status offline report out of this test.
            using (var sd = new Sd(new { SmartCardFunctionalityEnabled = true, ScStatusTimeoutMs = 60000 }))
            {
                Assert.True(sd.Get<ucComponent>("ucSmartCard").Visible);
                Send("readerOnline,Online");
                Assert.True(Wait.For(Shows(sd, ConnectionStatusType.Connected)));
                Send("readerOffline,DeviceOffline");
                Assert.True(Wait.For(Shows(sd, ConnectionStatusType.NotConnected)));
                // A known record type with an unreadable status still takes effect:
                // readerOnline,garbage shows Connected and also logs the parse failure.
                Send("readerOnline,garbage");
                Assert.True(Wait.For(Shows(sd, ConnectionStatusType.Connected)));
                Assert.True(Sd.Logged("FAIL parse device status record"));
                // This sends a bare readerOffline and then an unknown record type; ending
                // NotConnected shows the unknown type left the status alone.
                Send("readerOffline");
                Send("noSuchType,Online");
                Assert.True(Wait.For(Shows(sd, ConnectionStatusType.NotConnected)));
                // Waits until the queue folder is empty, meaning both messages were taken, so the
                // check after it sees the state left by the unknown type.
                Assert.True(Wait.For(() => !Directory.EnumerateFiles(Path.Combine(Sd.Temp, "SMARTCARDQUEUEOPERATIONS")).GetEnumerator().MoveNext()));
                Assert.True(Shows(sd, ConnectionStatusType.NotConnected)());
            }
        }

        [Fact]
        public void WithoutAStatusTheReaderIsShownOfflineOnceAndAfterAStatusNoMore()
        {
            // A 300 ms timeout makes the missing-status report fire quickly, and each 1000 ms
            // sleep below spans more than three timeouts.
            using (var sd = new Sd(new { SmartCardFunctionalityEnabled = true, ScStatusTimeoutMs = 300 }))
            {
                // With no message yet, the indicator goes NotConnected once the timeout passes.
                Assert.True(Wait.For(Shows(sd, ConnectionStatusType.NotConnected)));
                Send("readerOnline");
                Assert.True(Wait.For(Shows(sd, ConnectionStatusType.Connected)));
                System.Threading.Thread.Sleep(1000);
                // Still Connected after 1000 ms, so the timeout did not report offline a second
                // time.
                Assert.True(Shows(sd, ConnectionStatusType.Connected)(), "offline only once");

                Send("readerOnline,Online");
                Send("readerOffline");
                Assert.True(Wait.For(Shows(sd, ConnectionStatusType.NotConnected)));
                System.Threading.Thread.Sleep(1000);
                Assert.True(Shows(sd, ConnectionStatusType.NotConnected)(), "no report once a status arrived");
            }
        }

        [Fact]
        public void WithTheFeatureOffTheIndicatorIsHiddenAndTheQueueUnread()
        {
            // With the feature off the message must stay unread: Assert.Single checks that exactly
            // one file is left in the queue folder after a second.
            using (var sd = new Sd(new { SmartCardFunctionalityEnabled = false }))
            {
                Send("readerOnline,Online");
                System.Threading.Thread.Sleep(1000);
                Assert.False(sd.Get<ucComponent>("ucSmartCard").Visible);
                Assert.Single(Directory.GetFiles(Path.Combine(Sd.Temp, "SMARTCARDQUEUEOPERATIONS")));
            }
        }
    }
}
