using Xunit;

namespace Tests
{
    /// <summary>
    /// The keyword that only calls the BIOS's WMI interface. It waits two minutes first.
    /// </summary>
    public class BiosJobTests
    {
        [Fact]
        public void C2_UnlocksC2ThroughWmiMethod4()
        {
            StubRun run = new StubRun();

            Assert.Equal(0, run.Run("c2"));

            Assert.Equal(new[] { "4 26 1" }, run.ReadLines("bios.txt"));
            Assert.Equal(new[] { "CC30workaround, Fix Unlock C2" }, run.EventLog());
        }
    }
}
