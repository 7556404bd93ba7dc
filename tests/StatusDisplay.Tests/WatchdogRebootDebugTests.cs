/*
 * Covers the status display's watchdog, emergency reboot and debug start. The watchdog and debug
 * tests run the real program through SdProcess and read its log. The reboot tests use an
 * in-process Sd, tap the pbLogo control through TapLogo, and check the log, the please-wait label
 * and the messages sent. Signal uses the Unix kill command, and the watchdog test copies
 * /bin/sleep.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace StatusDisplay.Tests
{
    public class WatchdogRebootDebugTests
    {
        /// <summary>
        /// Sends a named signal such as STOP or KILL, then waits for the kill command to exit
        /// before the test goes on.
        /// </summary>
        private static void Signal(Process process, string signal)
        {
            Process.Start("kill", "-" + signal + " " + process.Id).WaitForExit();
        }

        [Fact]
        public void TheWatchdogLogsAStoppedTm1DumpsProcessesOnceAndThenAGoneOne()
        {
            using (var sd = new SdProcess(new { AppAliveCheckTimeoutMs = 1000 }))
            {
                // A copy of sleep named TM1 gives a process called TM1 that idles for 600 s, and
                // STOP then freezes it.
                var fakeTm1 = Path.Combine(sd.Root, "TM1");
                File.Copy("/bin/sleep", fakeTm1);
                var tm1 = Process.Start(fakeTm1, "600");
                try
                {
                    Signal(tm1, "STOP");
                    sd.Start();
                    // With AppAliveCheckTimeoutMs at 1000, the log must name that 1000 ms limit;
                    // the 75 s wait leaves room for start-up.
                    Assert.True(Wait.For(() => sd.Log.Contains("TM1 was not responsive for (ms): 1000"), 75000), sd.Log);
                    Assert.True(Wait.For(() => sd.Log.Contains("Processes:") && sd.Log.Contains("Threads:"), 35000));

                    Signal(tm1, "KILL");
                    tm1.WaitForExit();
                    Assert.True(Wait.For(() => sd.Log.Contains("TM1 was not responsive: 1"), 10000));
                    // Splitting on Processes: gives one more piece than there are matches, so
                    // subtracting one counts the dumps; exactly one proves no repeat.
                    Assert.Equal(1, sd.Log.Split(new[] { "Processes:" }, StringSplitOptions.None).Length - 1);
                }
                finally
                {
                    // If an assertion failed before the KILL, this stops the frozen copy so it
                    // does not outlive the test.
                    if (!tm1.HasExited)
                        Signal(tm1, "KILL");
                }
            }
        }

        private static void TapLogo(Sd sd, int taps)
        {
            for (var i = 0; i < taps; i++)
                sd.Click("pbLogo");
        }

        [Fact]
        public void TheTwentySecondQuickLogoTapRebootsThroughThePowerMicro()
        {
            using (var sd = new Sd(new { EmergencyRebootEnabled = true }))
            {
                // Ten taps, a 3.1 s pause, then 21 taps: the pause breaks the run, so the 21 quick
                // taps alone request no reboot.
                TapLogo(sd, 10);
                System.Threading.Thread.Sleep(3100);
                TapLogo(sd, 21);
                Assert.False(Sd.Logged("Emergency user reboot requested"));

                // The 22nd quick tap triggers the reboot, and every one of the 10 + 21 + 1 = 32
                // taps was still sent as ScreenTouched|logo.
                TapLogo(sd, 1);
                Assert.True(sd.Get<Label>("lblPleaseWait").Visible);
                Assert.True(Sd.Logged("Power micro: device reset"));
                Assert.Equal(32, sd.Sent().Count(m => m == "ScreenTouched|logo"));
            }
        }

        [Fact]
        public void WithEmergencyRebootDisabledTheTapsAreOnlyLogged()
        {
            using (var sd = new Sd(new { EmergencyRebootEnabled = false }))
            {
                // Here 22 taps, enough to trigger a reboot with the feature on, only log the skip.
                TapLogo(sd, 22);
                Assert.True(Sd.Logged("SKIP Emergency user reboot (config)"));
                Assert.False(sd.Get<Label>("lblPleaseWait").Visible);
                Assert.False(Sd.Logged("Power micro"));
            }
        }

        [Fact]
        public void ADebugRunStartsNoConnectionAndShutsDownWithoutWaitingForIt()
        {
            using (var sd = new SdProcess())
            {
                // Sets a CpuBoard value of PXA270 before the program is started with the debug and
                // autosense arguments.
                sd.SetRegistry(@"Hardware\Device", "CpuBoard", "PXA270");
                var process = sd.Start("debug", "autosense");
                Assert.True(Wait.For(() => sd.Log.Contains("[SC] Initting Status Handler"), 20000));
                // Two extra seconds give any certificate or connection start-up time to reach the
                // log before its absence is asserted.
                System.Threading.Thread.Sleep(2000);
                Assert.DoesNotContain("START load SSL certs", sd.Log);
                Assert.DoesNotContain("Initting Connection", sd.Log);

                sd.Send("SDShutDown");
                // An 8 s limit, far less than the 40 s allowed in a normal run, shows shutdown did
                // not wait for a connection.
                Assert.True(process.WaitForExit(8000));
                Assert.Contains("Shut down", sd.Log);
                Assert.DoesNotContain("Waiting for init", sd.Log);
                Assert.DoesNotContain("ConnectionManager", sd.Log);
            }
        }
    }
}
