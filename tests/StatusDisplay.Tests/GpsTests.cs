/*
 * Replays the GPS spoof file TestData/gps.csv, which the SpoofGPS override file turns on, and
 * checks the GPS indicator's sequence of statuses. The first test swaps in four rows of its own
 * and puts the shipped file back in finally. The second uses the shipped rows and sends
 * SDResetSpoof partway through the replay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TM1.Interfaces;
using TM1.Screens.Shared;
using Xunit;

namespace StatusDisplay.Tests
{
    public class GpsTests
    {
        private static readonly string SpoofFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "gps.csv");

        /// <summary>
        /// The GPS indicator's statuses from the first Connected (the replay's start), each change
        /// once, until count of them are seen.
        /// </summary>
        private static List<ConnectionStatusType> Statuses(ucComponent gps, int count, Action<ConnectionStatusType> onChange = null)
        {
            // Wait.For samples _status every 50 ms for up to 15 s. Recording starts at the first
            // Connected sample, and later samples are added only when they differ from the last
            // one recorded. For example, samples Connected, Connected, ConnectedConnecting give
            // [Connected, ConnectedConnecting]. On timeout the shorter list is returned, and the
            // caller's equality check then fails.
            var seen = new List<ConnectionStatusType>();
            Wait.For(() =>
            {
                var status = (ConnectionStatusType)Wait.Field(gps, "_status");
                if (seen.Count == 0 ? status == ConnectionStatusType.Connected : seen[seen.Count - 1] != status)
                {
                    seen.Add(status);
                    if (onChange != null)
                        onChange(status);
                }
                return seen.Count >= count;
            }, 15000);
            return seen;
        }

        [Fact]
        public void ASpoofedGpsGoesConnectedConnectingDisconnectedAndStartsAgain()
        {
            var original = File.ReadAllText(SpoofFile);
            // In each row the third column drives the status: 7 gives Connected, the malformed row
            // is skipped and logged, 2 gives ConnectedConnecting and 0 gives Disconnected. The
            // replay then starts again, which gives the fourth status, Connected.
            File.WriteAllText(SpoofFile, "51.5,-0.12,7\nnot,a,row\n51.5,-0.12,2\n51.5,-0.12,0\n");
            try
            {
                using (var sd = new Sd(overrides: "SpoofGPS"))
                {
                    Assert.Equal(new[] { ConnectionStatusType.Connected, ConnectionStatusType.ConnectedConnecting, ConnectionStatusType.Disconnected, ConnectionStatusType.Connected },
                                 Statuses(sd.Get<ucComponent>("ucGps"), 4).ToArray());
                    Assert.True(Sd.Logged("Skipping spoof row: not,a,row"));
                }
            }
            finally
            {
                File.WriteAllText(SpoofFile, original);
            }
        }

        [Fact]
        public void ResetSpoofRestartsTheReplayAtTheFirstRow()
        {
            using (var sd = new Sd(overrides: "SpoofGPS"))
            {
                // The shipped rows: 7, 7, 2, 2, 0 satellites; without the reset 0 follows the 2s.
                var seen = Statuses(sd.Get<ucComponent>("ucGps"), 3, status =>
                {
                    // Reset on the first ConnectedConnecting, so the next change is back to
                    // Connected instead of on to Disconnected.
                    if (status == ConnectionStatusType.ConnectedConnecting)
                        sd.Send("SDResetSpoof");
                });
                Assert.Equal(new[] { ConnectionStatusType.Connected, ConnectionStatusType.ConnectedConnecting, ConnectionStatusType.Connected }, seen.ToArray());
            }
        }
    }
}
