/*
 * Starts the real program through SdProcess and checks that a second start exits within 5 s while
 * the first keeps running. It then sends SDShutDown and expects the first to end within 40 s after
 * sending AppEnding|.
 */
using Xunit;

namespace StatusDisplay.Tests
{
    public class StartAndStopTests
    {
        [Fact]
        public void ASecondStartExitsAtOnceAndShutDownFromTm1EndsTheProgram()
        {
            using (var sd = new SdProcess())
            {
                var first = sd.Start();
                Assert.True(Wait.For(() => sd.Log.Contains("Starting SD ("), 20000), sd.Log);
                Assert.True(sd.Start().WaitForExit(5000));
                Assert.False(first.HasExited);

                sd.Send("SDShutDown");

                Assert.True(first.WaitForExit(40000), "SD did not end");
                Assert.Contains("AppEnding|", sd.Sent());
                Assert.Contains("Shut down", sd.Log);
            }
        }
    }
}
