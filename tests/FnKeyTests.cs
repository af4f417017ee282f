/*
 * Calls BlueLightFilter and CheckDrivers directly and checks the ramp the display received, read
 * back from gamma.txt, or the answer to an uninstall entry in the registry. Each ramp test first
 * calls its method 5000 times so a call that kept its screen DC would make the later calls fail. A
 * rejected call must leave gamma.txt as the last accepted call wrote it.
 */
using System;
using System.IO;
using System.Linq;
using FnKey;
using FnKey.Device;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The FnKey library, called in this process. The display stand-in keeps the gamma ramp in
    /// $STUB_DIR/gamma.txt, and Mono's registry lies in $STUB_DIR/registry, both set by stubs/run.
    /// </summary>
    public class FnKeyTests
    {
        /// <summary>
        /// The red, green and blue channels of the ramp last set on the display.
        /// </summary>
        static int[][] GammaRamp()
        {
            // gamma.txt holds three lines, red, green and blue, each 256 space-separated integers.
            return File.ReadAllLines(Path.Combine(Environment.GetEnvironmentVariable("STUB_DIR"), "gamma.txt"))
                .Select(line => line.Split(' ').Select(int.Parse).ToArray()).ToArray();
        }

        /// <summary>
        /// The identity ramp: entry i is 256 × i, from 0 up to 65280.
        /// </summary>
        static int[] Linear()
        {
            return Enumerable.Range(0, 256).Select(i => 256 * i).ToArray();
        }

        [Fact]
        public void SetBlueLightRamp_ScalesBlueOnlyWithinRange()
        {
            // Each call releases its screen DC, so the call after these still gets one.
            for (int i = 0; i < 5000; i++)
            {
                BlueLightFilter.SetBlueLightRamp(1.5);
            }

            // Range 2 halves blue only: entry i becomes 256 × i / 2 = 128 × i, so entry 255 is
            // 32640, while red and green stay linear.
            Assert.Equal(0, BlueLightFilter.SetBlueLightRamp(2));
            int[][] ramp = GammaRamp();
            Assert.Equal(Linear(), ramp[0]);
            Assert.Equal(Linear(), ramp[1]);
            Assert.Equal(Enumerable.Range(0, 256).Select(i => 128 * i), ramp[2]);
            Assert.Equal(32640, ramp[2][255]);

            // Ranges 2.5 and 0.5 are rejected with -1, while 1.5 and 2 are accepted.
            Assert.Equal(-1, BlueLightFilter.SetBlueLightRamp(2.5));
            Assert.Equal(-1, BlueLightFilter.SetBlueLightRamp(0.5));
            Assert.Equal(ramp, GammaRamp());
        }

        [Fact]
        public void ResetDeviceGammaRamp_RestoresLinearRamp()
        {
            for (int i = 0; i < 5000; i++)
            {
                BlueLightFilter.ResetDeviceGammaRamp();
            }
            BlueLightFilter.SetBlueLightRamp(1.5);
            // Range 1.5 gives 65280 / 1.5 = 43520 at the top of the blue channel.
            Assert.Equal(43520, GammaRamp()[2][255]);

            BlueLightFilter.ResetDeviceGammaRamp();

            Assert.Equal(new[] { Linear(), Linear(), Linear() }, GammaRamp());
        }

        [Fact]
        public void SetDeviceGammaRamp_AppliesEachChannelsExponentAndNamesChannelOutOfRange()
        {
            for (int i = 0; i < 5000; i++)
            {
                BlueLightFilter.SetDeviceGammaRamp(1.0, 1.0, 1.0);
            }

            // Each channel takes its own exponent; 0.23 for blue is still accepted.
            Assert.Equal(0, BlueLightFilter.SetDeviceGammaRamp(2.2, 1.0, 0.23));
            int[][] ramp = GammaRamp();
            // 0.5^2.2 * 65535 + 0.5 = 14263.4, cut to 14263.
            Assert.Equal(14263, ramp[0][127]);
            // With exponent 1.0 green at entry 127 is 0.5 × 65535 + 0.5 = 32768.0.
            Assert.Equal(32768, ramp[1][127]);
            // Entry 255 reaches 65535 in every channel whatever its exponent.
            Assert.Equal(new[] { 65535, 65535, 65535 }, ramp.Select(channel => channel[255]));

            // The return value names the channel out of range: -1 for red at 4.46, -2 for green at
            // 0.22, -3 for blue at 4.5.
            Assert.Equal(-1, BlueLightFilter.SetDeviceGammaRamp(4.46, 1.0, 1.0));
            Assert.Equal(-2, BlueLightFilter.SetDeviceGammaRamp(1.0, 0.22, 1.0));
            Assert.Equal(-3, BlueLightFilter.SetDeviceGammaRamp(1.0, 1.0, 4.5));
            Assert.Equal(ramp, GammaRamp());
        }

        [Fact]
        public void IsInstallDttDriver_FindsDynamicTuningUninstallEntry()
        {
            const string entry = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FnKeyTests";
            // Deleting without throwing clears an entry a failed earlier run left, so the first
            // check sees no DTT entry.
            Registry.LocalMachine.DeleteSubKeyTree(entry, false);
            Assert.False(new CheckDrivers().isInstall_DTT_Driver());

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(entry))
            {
                // The DisplayName carries the Dynamic Tuning name that isInstall_DTT_Driver
                // searches for.
                key.SetValue("DisplayName", "Intel(R) Dynamic Tuning Technology");
            }
            try
            {
                Assert.True(new CheckDrivers().isInstall_DTT_Driver());
            }
            finally
            {
                // The finally block removes the entry even when the assertion fails, so later runs
                // start without it.
                Registry.LocalMachine.DeleteSubKeyTree(entry);
            }
        }
    }
}
