/*
 * Runs the program's connection logic end to end. PingServer is a local HTTP endpoint that records
 * the method and path of each request, and SdProcess runs the built program as a separate process
 * whose registry, settings, log, key-value file and message queues a test can set or read. Most
 * tests start the process, wait for the startup line in the log, drop messages in the TM1ToSD
 * queue as TM1 would, and then poll the log, the stored values or the SDToTM1 queue with Wait.For
 * until a condition holds or its timeout passes. The last test uses the in-process form through Sd
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace StatusDisplay.Tests
{
    /// <summary>
    /// A time server on this machine: answers every request and notes its method and path.
    /// </summary>
    public sealed class PingServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;

        public PingServer()
        {
            // Binding port 0 makes the system pick a free port. The listener is stopped once the
            // number is read, and the HttpListener prefix then claims that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Only one receive is pending at a time. Answer starts the next receive after the
            // current request is finished, so requests are handled one after another.
            _listener.BeginGetContext(Answer, null);
        }

        /// <summary>
        /// Runs on a thread-pool thread. When Dispose has closed the listener, EndGetContext
        /// throws, the catch swallows it and no further receive is started, which ends the chain.
        /// </summary>
        private void Answer(IAsyncResult result)
        {
            try
            {
                var context = _listener.EndGetContext(result);
                // The lock is needed because tests read Requests from their own thread while this
                // callback adds to it.
                lock (Requests)
                    Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                context.Response.Close();
                _listener.BeginGetContext(Answer, null);
            }
            catch (Exception) // stopped
            {
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public class ConnectionTests
    {
        /// <summary>
        /// Counts non-overlapping literal occurrences. Regex.Escape makes characters such as "(" in
        /// part match as themselves, so Count("a (b a (", "a (") gives 2.
        /// </summary>
        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void SdInitConnectsOnceStoresTheLinkAndAlternatesPings()
        {
            using (var server = new PingServer())
            using (var sd = new SdProcess(new { TimeServerUrl = server.Url, Url_AlternativePing = server.Url + "alt", PingInterval = 1 }))
            {
                // The program reads this modem value and stores it under SIMID, as checked below.
                sd.SetRegistry(@"Hardware\Modem", "SimId", "894412345");
                sd.Start();
                Assert.True(Wait.For(() => sd.Log.Contains("Starting SD ("), 20000));
                // The second SDInit must not start a second connection; the single "Initting
                // Connection" line checked further down proves it.
                sd.Send("SDInit");
                sd.Send("SDInit");

                Assert.True(Wait.For(() => sd.Stored("ConnectionStatus") == "Connected", 10000), sd.Log);
                Assert.Equal("DEFAULT CONNECTION", sd.Stored("AutoSenseRas"));
                Assert.Equal("894412345", sd.Stored("SIMID"));
                Assert.True(Wait.For(() => sd.Log.Contains("Session counter ConnectedToServerTime live:True")));
                // The first ping goes as HEAD to the time server and the next as GET to the
                // alternative URL, so with PingInterval 1 the first two requests show the
                // alternation.
                Assert.True(Wait.For(() => server.Requests.Count >= 2));
                lock (server.Requests)
                    Assert.Equal(new[] { "HEAD /", "GET /alt" }, server.Requests.Take(2).ToArray());

                // An auto-sense request while already connected is processed but starts neither a
                // new init nor an auto-sense.
                sd.Send("SDRequestAutosense|ALT CONNECTION");
                Assert.True(Wait.For(() => sd.Log.Contains("Inter app message processed:SDRequestAutosense")));
                Assert.Equal(1, Count(sd.Log, "Initting Connection"));
                Assert.DoesNotContain("Auto-sense has been requested", sd.Log);
            }
        }

        [Fact]
        public void WithoutAModemSdInitStoresAnEmptySimIdOnceAndDials()
        {
            // The time server URL is one this test does not serve, so pings fail and the program
            // stays at dialling.
            using (var sd = new SdProcess(new { TimeServerUrl = "http://localhost:9/" }))
            {
                sd.Start();
                Assert.True(Wait.For(() => sd.Log.Contains("Starting SD ("), 20000));
                sd.Send("SDInit");

                Assert.True(Wait.For(() => sd.Log.Contains("Dialling DEFAULT CONNECTION"), 10000));
                // With no Hardware\Modem value, SIMID is stored as an empty string and set exactly
                // once.
                Assert.Equal("", sd.Stored("SIMID"));
                Assert.Equal(1, Count(sd.Log, "Setting SimId"));
            }
        }

        [Fact]
        public void OnAPxa270TheLinkDropsOnFailedPingsOrAHintAndIsDialledAgain()
        {
            // This server is not in a using block because the test disposes it midway to make the
            // pings fail.
            var server = new PingServer();
            using (var sd = new SdProcess(new { TimeServerUrl = server.Url, PingInterval = 1, MaxPingFails = 2, NetworkTypes = "" }))
            {
                // With CpuBoard PXA270 the program connects by itself after Start, without any
                // SDInit, which is why the test waits for Connected right away.
                sd.SetRegistry(@"Hardware\Device", "CpuBoard", "PXA270");
                sd.Start();
                Assert.True(Wait.For(() => sd.Stored("ConnectionStatus") == "Connected", 20000), sd.Log);

                // A modem connection hint drops the link and dials again, so a second dial and a
                // second Connected are expected.
                sd.Send("SDModemConnectionHint|1|1234");
                Assert.True(Wait.For(() => Count(sd.Log, "Dialling DEFAULT CONNECTION") == 2, 5000), sd.Log);
                Assert.True(Wait.For(() => Count(sd.Log, "Connection status Connected") == 2, 5000));

                // From here every ping fails. With MaxPingFails 2 the link is declared lost after
                // two failures, TM1 gets CloseAllSockets| and a third dial follows.
                server.Dispose();
                Assert.True(Wait.For(() => sd.Stored("ConnectionStatus") == "NotConnected", 10000));
                Assert.Contains("Link lost after 2 failed pings", sd.Log);
                Assert.True(Wait.For(() => sd.Sent().Contains("CloseAllSockets|") && Count(sd.Log, "Dialling DEFAULT CONNECTION") == 3, 5000));
            }
        }

        [Fact]
        public void AnAutosenseRequestDialsEachNameTwiceThenTellsTm1ItFailed()
        {
            // Every ping fails and MaxPingFails is 1, so each dial the auto-sense makes fails
            // quickly.
            using (var sd = new SdProcess(new { TimeServerUrl = "http://localhost:9/", PingInterval = 1, MaxPingFails = 1, NetworkTypes = "" }))
            {
                sd.Start();
                Assert.True(Wait.For(() => sd.Log.Contains("Starting SD ("), 20000));
                sd.Send("SDInit");
                Assert.True(Wait.For(() => sd.Log.Contains("Dialling DEFAULT CONNECTION")));
                sd.Send("SDRequestAutosense|ALT CONNECTION");

                // An auto-sense that fails on every name ends by sending Autosense|fail to TM1.
                Assert.True(Wait.For(() => sd.Sent().Contains("Autosense|fail"), 15000), sd.Log);
                // Only dials after "Taking the refreshed config" are counted, and the group
                // captures the name before " (". The expected order is the requested name and then
                // the default, twice over.
                var dials = Regex.Matches(sd.Log.Substring(sd.Log.IndexOf("Taking the refreshed config")), "Dialling (.*) \\(").Cast<Match>().Select(m => m.Groups[1].Value).Take(4);
                Assert.Equal(new[] { "ALT CONNECTION", "DEFAULT CONNECTION", "ALT CONNECTION", "DEFAULT CONNECTION" }, dials.ToArray());
            }
        }

        [Fact]
        public void AnAutosenseRequestOnAConfigThatCannotDialIsAnsweredInvalid()
        {
            // With an empty AutoSenseRasConnections setting the request cannot be dialled, and it
            // is answered at once with Autosense|invalid.
            using (var sd = new Sd(new { AutoSenseRasConnections = "" }))
            {
                sd.Send("SDRequestAutosense|ALT CONNECTION");
                Assert.True(Wait.For(() => sd.Sent().Contains("Autosense|invalid")));
            }
        }
    }
}
