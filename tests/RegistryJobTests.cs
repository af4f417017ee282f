/*
 * Seeds HKLM keys and values through StubRun, runs one CC30Workaround keyword per job, then reads
 * back values as "type:value" strings and the event log messages. Several tests add keys or values
 * that the job should pass over, such as a Properties subkey, a second adapter or another device's
 * subsystem, and then check those stay absent or unchanged.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The keywords of CC30Workaround that change registry values.
    /// </summary>
    public class RegistryJobTests
    {
        /// <summary>
        /// The fingerprint reader's WDF parameters for one fixed USB device instance.
        /// </summary>
        const string Fingerprint = @"SYSTEM\CurrentControlSet\Enum\USB\VID_04F3&PID_0C63\5&2698d51a&0&5\Device Parameters\WDF";
        /// <summary>
        /// The network adapter class, whose numbered subkeys each describe one adapter.
        /// </summary>
        const string Lan = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
        /// <summary>
        /// {0} takes the subsystem ID; the device instance below it is fixed.
        /// </summary>
        const string RealtekWdf = @"SYSTEM\ControlSet001\Enum\PCI\VEN_10EC&DEV_8168&SUBSYS_{0}&REV_15\01000000684CE00000\Device Parameters\WDF";
        /// <summary>
        /// Only the tail of the display class path, so tests can prefix CurrentControlSet or
        /// ControlSet001.
        /// </summary>
        const string Display = @"\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        [Fact]
        public void Utp_TurnsSelectiveSuspendOff()
        {
            StubRun run = new StubRun();
            // A DWORD of 1 that the job should turn into 0.
            run.SetValue(Fingerprint, "IdleInWorkingState", 1);

            Assert.Equal(0, run.Run("utp"));

            Assert.Equal("int:0", run.GetValue(Fingerprint, "IdleInWorkingState"));
            Assert.Equal(new[] { "CC30workaround, UncheckFingerPrintReaderSavePower, IdleInWorkingState=0" }, run.EventLog());
        }

        [Fact]
        public void Utp_WithoutFingerprintKey_OnlyLogs()
        {
            StubRun run = new StubRun();
            // The USB enumeration key exists but holds no fingerprint device.
            run.AddKey(@"SYSTEM\CurrentControlSet\Enum\USB");

            Assert.Equal(0, run.Run("utp"));

            Assert.Equal(new[] { "CC30workaround, UncheckFingerPrintReaderSavePower, pRegKey=null" }, run.EventLog());
            // No values.xml anywhere under the registry directory means the job wrote no value at
            // all.
            Assert.Empty(Directory.GetFiles(Path.Combine(run.Dir, "registry"), "values.xml", SearchOption.AllDirectories));
        }

        [Fact]
        public void Dlp_TurnsPowerSavingOffOnFirstAdapterThatHasIt()
        {
            StubRun run = new StubRun();
            // Adapter 0000 has no PowerSavingMode, so the job moves on to 0001.
            run.SetValue(Lan + @"\0000", "DriverDesc", "Wireless");
            run.SetValue(Lan + @"\0001", "PowerSavingMode", "1");
            run.SetValue(Lan + @"\0002", "PowerSavingMode", "1");

            Assert.Equal(0, run.Run("dlp"));

            // Only the first adapter that has the value changes, to the string "0"; 0002 keeps
            // "1".
            Assert.Equal("string:0", run.GetValue(Lan + @"\0001", "PowerSavingMode"));
            Assert.Equal("string:1", run.GetValue(Lan + @"\0002", "PowerSavingMode"));
            Assert.Equal(new[] { "CC30workaround, Disable Realtek PCIe GBE Family Controller, PowerSavingMode=0" }, run.EventLog());
        }

        [Fact]
        public void Elp_TurnsPowerSavingOnAndSetsPnPCapabilitiesOnEachAdapterThatHasIt()
        {
            StubRun run = new StubRun();
            // Adapters 0000 and 0002 have only PnPCapabilities, 0001 only PowerSavingMode and 0003
            // both.
            run.SetValue(Lan + @"\0000", "PnPCapabilities", 24);
            run.SetValue(Lan + @"\0001", "PowerSavingMode", "0");
            run.SetValue(Lan + @"\0002", "PnPCapabilities", 24);
            run.SetValue(Lan + @"\0003", "PowerSavingMode", "0");
            run.SetValue(Lan + @"\0003", "PnPCapabilities", 24);
            run.SetValue(string.Format(RealtekWdf, "96001558"), "IdleInWorkingState", 0);
            run.SetValue(string.Format(RealtekWdf, "96001558"), "WakeFromSleepState", 0);
            run.SetValue(string.Format(RealtekWdf, "A5011558"), "IdleInWorkingState", 0);

            Assert.Equal(0, run.Run("elp"));

            // Every adapter that has PnPCapabilities gets the DWORD 256, that is 0x100, in place
            // of 24.
            Assert.Equal("int:256", run.GetValue(Lan + @"\0000", "PnPCapabilities"));
            Assert.Equal("string:1", run.GetValue(Lan + @"\0001", "PowerSavingMode"));
            // An adapter without PnPCapabilities does not get one.
            Assert.Null(run.GetValue(Lan + @"\0001", "PnPCapabilities"));
            Assert.Equal("int:256", run.GetValue(Lan + @"\0002", "PnPCapabilities"));
            Assert.Equal("string:1", run.GetValue(Lan + @"\0003", "PowerSavingMode"));
            Assert.Equal("int:256", run.GetValue(Lan + @"\0003", "PnPCapabilities"));
            Assert.Equal("int:1", run.GetValue(string.Format(RealtekWdf, "96001558"), "IdleInWorkingState"));
            Assert.Equal("int:1", run.GetValue(string.Format(RealtekWdf, "96001558"), "WakeFromSleepState"));
            Assert.Equal("int:1", run.GetValue(string.Format(RealtekWdf, "A5011558"), "IdleInWorkingState"));
            // Values present in a WDF key become 1, but a missing WakeFromSleepState is not
            // created.
            Assert.Null(run.GetValue(string.Format(RealtekWdf, "A5011558"), "WakeFromSleepState"));
            // The prefix is stripped and the rest sorted because the order of the messages is not
            // fixed; eight messages are expected, one per value changed.
            Assert.Equal(new[] { "IdleInWorkingState=1", "IdleInWorkingState=1", "PnPCapabilities=1", "PnPCapabilities=1", "PnPCapabilities=1", "PowerSavingMode=1", "PowerSavingMode=1", "WakeFromSleepState=1" },
                run.EventLog().Select(line => line.Replace("CC30workaround, Enable Realtek PCIe GBE Family Controller, ", "")).OrderBy(line => line));
        }

        [Fact]
        public void Rdl_RemovesHdrLimitOnNumberedDisplayKeys()
        {
            StubRun run = new StubRun();
            // Two numbered display keys and a Properties subkey under CurrentControlSet.
            run.AddKey(@"SYSTEM\CurrentControlSet" + Display + @"\0000");
            run.AddKey(@"SYSTEM\CurrentControlSet" + Display + @"\0001");
            run.AddKey(@"SYSTEM\CurrentControlSet" + Display + @"\Properties");

            Assert.Equal(0, run.Run("rdl"));

            Assert.Equal("int:1", run.GetValue(@"SYSTEM\CurrentControlSet" + Display + @"\0000", "LFP_NitRanges_FFFF"));
            Assert.Equal("int:1", run.GetValue(@"SYSTEM\CurrentControlSet" + Display + @"\0001", "LFP_NitRanges_FFFF"));
            // Properties is not a numbered key and gets no value.
            Assert.Null(run.GetValue(@"SYSTEM\CurrentControlSet" + Display + @"\Properties", "LFP_NitRanges_FFFF"));
            Assert.Equal(new[] { "CC30workaround, Unlock HDR Limit" }, run.EventLog());
        }

        [Fact]
        public void Fs3fs_SetsReloadTriggerUnderControlSet001()
        {
            StubRun run = new StubRun();
            // Same layout as rdl but under ControlSet001, where this job writes.
            run.AddKey(@"SYSTEM\ControlSet001" + Display + @"\0000");
            run.AddKey(@"SYSTEM\ControlSet001" + Display + @"\Properties");

            Assert.Equal(0, run.Run("fs3fs"));

            Assert.Equal("int:1", run.GetValue(@"SYSTEM\ControlSet001" + Display + @"\0000", "ParadeMuxEdpLinkRateDataReloadTrigger"));
            Assert.Null(run.GetValue(@"SYSTEM\ControlSet001" + Display + @"\Properties", "ParadeMuxEdpLinkRateDataReloadTrigger"));
            Assert.Equal(new[] { "CC30workaround, Fix 165MHz Panel S3 resume Screen Flicker" }, run.EventLog());
        }

        [Fact]
        public void Clsp_SetsRealtekLanIdleOffThenOn()
        {
            StubRun run = new StubRun();
            // A Realtek and an Intel LAN device under ControlSet001, both with subsystem 96001558.
            run.AddKey(@"SYSTEM\ControlSet001\Enum\PCI\VEN_10EC&DEV_8168&SUBSYS_96001558&REV_15");
            run.AddKey(@"SYSTEM\ControlSet001\Enum\PCI\VEN_8086&DEV_15F3&SUBSYS_96001558&REV_03");
            string intelWdf = @"SYSTEM\ControlSet001\Enum\PCI\VEN_8086&DEV_15F3&SUBSYS_96001558&REV_03\01000000684CE00000\Device Parameters\WDF";

            Assert.Equal(0, run.Run("clsp0"));
            // Only the device key was seeded, yet the value is expected in the WDF key under the
            // fixed instance of RealtekWdf.
            Assert.Equal("int:0", run.GetValue(string.Format(RealtekWdf, "96001558"), "IdleInWorkingState"));
            Assert.Equal(0, run.Run("clsp1"));
            Assert.Equal("int:1", run.GetValue(string.Format(RealtekWdf, "96001558"), "IdleInWorkingState"));

            // The Intel device's WDF key gets no value.
            Assert.Null(run.GetValue(intelWdf, "IdleInWorkingState"));
            // The last word of each message is the value that was set, 0 then 1.
            Assert.Equal(new[] { "IdleInWorkingState=0", "IdleInWorkingState=1" },
                run.EventLog().Where(line => line.Contains("IdleInWorkingState=")).Select(line => line.Substring(line.LastIndexOf(' ') + 1)));
        }

        [Fact]
        public void Dnvr_MakesNvidiaGpuNotRemovable()
        {
            StubRun run = new StubRun();
            string nvidia = @"SYSTEM\CurrentControlSet\Enum\PCI\VEN_10DE&DEV_2560&SUBSYS_00011558&REV_A1";
            string other = @"SYSTEM\CurrentControlSet\Enum\PCI\VEN_10DE&DEV_2560&SUBSYS_0A671028&REV_A1\4&3";
            // Instance 4&1 starts with Capabilities 20 and 4&2 with no value.
            run.SetValue(nvidia + @"\4&1", "Capabilities", 0x14);
            run.AddKey(nvidia + @"\4&2");
            run.SetValue(other, "Capabilities", 0x14);

            Assert.Equal(0, run.Run("dnvr"));

            Assert.Equal("int:0", run.GetValue(nvidia + @"\4&1", "Capabilities"));
            // A missing Capabilities is created with 0.
            Assert.Equal("int:0", run.GetValue(nvidia + @"\4&2", "Capabilities"));
            // The same device ID with a different subsystem keeps its 20.
            Assert.Equal("int:20", run.GetValue(other, "Capabilities"));
            Assert.Empty(run.EventLog());
        }

        [Fact]
        public void UnknownKeyword_OnlyLogs()
        {
            StubRun run = new StubRun();

            // An unknown keyword still exits with 0 and only writes a message.
            Assert.Equal(0, run.Run("xyz"));

            Assert.Equal(new[] { "CC30workaround, Unknown function=xyz" }, run.EventLog());
        }
    }
}
