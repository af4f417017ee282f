/*
 * Runs CC30Workaround keywords against devices.txt, whose lines each hold a setup class GUID, a
 * status and semicolon-separated hardware IDs, then checks the journal in devices.log, the
 * rewritten table, registry values and the event log. Cycle builds one device's expected journal
 * and Journal cuts the log down to one devInst where devices are cycled side by side. Each test
 * starts from a fresh StubRun, and where one test runs two keywords on the same StubRun, the
 * second run sees the table and files the first one left behind.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The keywords of CC30Workaround that find devices and cycle them, run on a device table of
    /// the device manager's stand-in. A device's devInst is its line in that table.
    /// </summary>
    public class DeviceJobTests
    {
        /// <summary>
        /// Setup class GUIDs, lowercase and without braces, as the first field of a table line; the
        /// jobs match a device by class as well as by hardware ID, so one ID under the wrong class
        /// is passed over.
        /// </summary>
        const string MTD = "4d36e970-e325-11ce-bfc1-08002be10318";
        const string SCSIAdapter = "4d36e97b-e325-11ce-bfc1-08002be10318";
        const string SystemClass = "4d36e97d-e325-11ce-bfc1-08002be10318";
        const string USB = "36fc9e60-c465-11cf-8056-444553540000";
        const string Mouse = "4d36e96f-e325-11ce-bfc1-08002be10318";
        const string Media = "4d36e96c-e325-11ce-bfc1-08002be10318";
        const string Display = "4d36e968-e325-11ce-bfc1-08002be10318";
        const string SoftwareDevices = "62f9c741-b25a-46ce-b54c-9bccce08b6f2";
        const string UCM = "e6f1aa1c-7f3b-4473-b2e8-c97d8ac71d53";
        const string SoftwareComponent = "5c4c3332-344d-483c-8739-259e934c9cc8";

        /// <summary>
        /// Three disables then one enable, each line naming the devInst and the device's first
        /// hardware ID; for devInst 3 and an ID X this gives "disable 3 X" three times and then
        /// "enable 3 X".
        /// </summary>
        static string[] Cycle(int devInst, string id)
        {
            return new[] { "disable", "disable", "disable", "enable" }.Select(action => action + " " + devInst + " " + id).ToArray();
        }

        /// <summary>
        /// The journal lines of one device, for jobs whose threads cycle several devices at once.
        /// </summary>
        static string[] Journal(StubRun run, int devInst)
        {
            // The spaces around the number keep devInst 1 from matching 12, and a hardware ID
            // holds no spaces, so only the devInst field can match.
            return run.ReadLines("devices.log").Where(line => line.Contains(" " + devInst + " ")).ToArray();
        }

        [Fact]
        public void Rc_CyclesCardReaderThenRescans()
        {
            StubRun run = new StubRun();
            run.WriteLines("devices.txt",
                "# card readers",
                MTD + @" started PCI\VEN_8086&DEV_1234",
                SCSIAdapter + @" started PCI\VEN_10EC&DEV_522A&SUBSYS_00011558;PCI\VEN_10EC&DEV_522A",
                USB + @" removed USB\VID_1234&PID_0001");

            Assert.Equal(0, run.Run("rc"));

            // Only the SCSI adapter with the 522A ID is cycled, and its journal names the first ID
            // with SUBSYS, not the shorter second one; one rescan follows.
            Assert.Equal(Cycle(3, @"PCI\VEN_10EC&DEV_522A&SUBSYS_00011558").Concat(new[] { "rescan" }), run.ReadLines("devices.log"));
            // The rescan brings the removed USB device back as started.
            Assert.Equal(USB + @" started USB\VID_1234&PID_0001", run.ReadLines("devices.txt")[3]);
            Assert.Equal(new[] { "CC30workaround, CardReader_DisableEnable", "CC30workaround, ScanForHardwareChanges" }, run.EventLog());
        }

        [Fact]
        public void Fh_CyclesHdaWithProblemAndRemovesUsb31()
        {
            StubRun run = new StubRun();
            // A problem HDA device under the system class, a problem USB 3.1 device and a started
            // device under the USB class, at devInst 1 to 3.
            run.WriteLines("devices.txt",
                SystemClass + @" problem PCI\VEN_10DE&DEV_1AEB&SUBSYS_00011558",
                USB + @" problem PCI\VEN_10DE&DEV_1AEC",
                USB + @" started PCI\VEN_10DE&DEV_1ADB");

            Assert.Equal(0, run.Run("fh"));

            // The HDA device gets one disable and one enable rather than a full Cycle, the problem
            // USB device is removed, and device 3 is cycled once though it has no problem.
            Assert.Equal(new[] {
                @"disable 1 PCI\VEN_10DE&DEV_1AEB&SUBSYS_00011558", @"enable 1 PCI\VEN_10DE&DEV_1AEB&SUBSYS_00011558",
                @"remove 2 PCI\VEN_10DE&DEV_1AEC", @"disable 3 PCI\VEN_10DE&DEV_1ADB", @"enable 3 PCI\VEN_10DE&DEV_1ADB" }, run.ReadLines("devices.log"));
            // After the job the HDA device reads started and the USB 3.1 device removed.
            Assert.Equal(new[] {
                SystemClass + @" started PCI\VEN_10DE&DEV_1AEB&SUBSYS_00011558",
                USB + @" removed PCI\VEN_10DE&DEV_1AEC",
                USB + @" started PCI\VEN_10DE&DEV_1ADB" }, run.ReadLines("devices.txt"));
            Assert.Equal("CC30workaround, Fix HDA", run.EventLog().Last());

            // Without a problem the HDA and USB 3.1 devices are left as they are.
            File.Delete(Path.Combine(run.Dir, "devices.log"));
            // The second run starts from the table the first one wrote, so devices 1 and 2 no
            // longer have a problem and only device 3 is cycled again.
            Assert.Equal(0, run.Run("fh"));
            Assert.Equal(new[] { @"disable 3 PCI\VEN_10DE&DEV_1ADB", @"enable 3 PCI\VEN_10DE&DEV_1ADB" }, run.ReadLines("devices.log"));
        }

        [Fact]
        public void Fpm_CyclesTouchpadThenRescans()
        {
            StubRun run = new StubRun();
            // Two devices of the mouse class; only the second carries the ETD ID the job looks
            // for.
            run.WriteLines("devices.txt",
                Mouse + @" started HID\VID_046D&PID_C077",
                Mouse + @" started ACPI\VEN_ETD&DEV_0465;ACPI\ETD0465");

            Assert.Equal(0, run.Run("fpm"));

            // The touchpad at devInst 2 gets one disable and one enable, named by its first ID,
            // then a rescan.
            Assert.Equal(new[] { @"disable 2 ACPI\VEN_ETD&DEV_0465", @"enable 2 ACPI\VEN_ETD&DEV_0465", "rescan" }, run.ReadLines("devices.log"));
            Assert.Equal(new[] { "CC30workaround, fix PS2 Mouse" }, run.EventLog());

            // Hardware IDs that need more than the first 512-byte buffer are read in full.
            StubRun longIds = new StubRun();
            // Twelve IDs of 34 characters each, SUBSYS_0000 through SUBSYS_0011, in one line.
            longIds.WriteLines("devices.txt", Mouse + " started " + string.Join(";", Enumerable.Range(0, 12).Select(n => @"ACPI\VEN_SYNA&DEV_1201&SUBSYS_" + n.ToString("D4"))));

            Assert.Equal(0, longIds.Run("fpm"));

            // The journal names only the first of the twelve IDs.
            Assert.Equal(new[] { @"disable 1 ACPI\VEN_SYNA&DEV_1201&SUBSYS_0000", @"enable 1 ACPI\VEN_SYNA&DEV_1201&SUBSYS_0000", "rescan" }, longIds.ReadLines("devices.log"));
        }

        [Fact]
        public void CcdOffOn_DisablesThenEnablesCamera()
        {
            StubRun run = new StubRun();
            run.WriteLines("devices.txt", USB + @" started USB\VID_04F2&PID_B729&REV_0001;USB\VID_04F2&PID_B729");

            // ccdoff alone leaves the camera disabled in the table.
            Assert.Equal(0, run.Run("ccdoff"));
            Assert.Equal(USB + @" disabled USB\VID_04F2&PID_B729&REV_0001;USB\VID_04F2&PID_B729", run.ReadLines("devices.txt")[0]);
            Assert.Equal(0, run.Run("ccdon"));

            // The journal of both runs together equals one Cycle, so the ccdon run adds the enable
            // to the disables of the ccdoff run.
            Assert.Equal(Cycle(1, @"USB\VID_04F2&PID_B729&REV_0001"), run.ReadLines("devices.log"));
            Assert.Equal(USB + @" started USB\VID_04F2&PID_B729&REV_0001;USB\VID_04F2&PID_B729", run.ReadLines("devices.txt")[0]);
            Assert.Equal(new[] { "CC30workaround, CCD Off", "CC30workaround, CCD On" }, run.EventLog());
        }

        [Fact]
        public void Owa165_SetsReloadTriggerAndCyclesIntelVgaWithAudioOff()
        {
            StubRun run = new StubRun();
            // The numbered display class key under ControlSet001, where the job writes its reload
            // trigger.
            string display = @"SYSTEM\ControlSet001\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000";
            run.AddKey(display);
            run.WriteLines("devices.txt",
                Media + @" started HDAUDIO\FUNC_01&VEN_10EC&DEV_0256&SUBSYS_15589600",
                Display + @" started PCI\VEN_8086&DEV_46A6&SUBSYS_96001558");

            Assert.Equal(0, run.Run("165owa"));

            string audio = @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0256&SUBSYS_15589600";
            // The audio device at devInst 1 is disabled three times, the Intel VGA at devInst 2 is
            // cycled, and only then is the audio enabled and a rescan run.
            Assert.Equal(new[] { "disable 1 " + audio, "disable 1 " + audio, "disable 1 " + audio }
                .Concat(Cycle(2, @"PCI\VEN_8086&DEV_46A6&SUBSYS_96001558"))
                .Concat(new[] { "enable 1 " + audio, "rescan" }), run.ReadLines("devices.log"));
            // The trigger is written as a DWORD of 1.
            Assert.Equal("int:1", run.GetValue(display, "ParadeMuxEdpLinkRateDataReloadTrigger"));
            Assert.Equal(new[] { "CC30workaround, Fix 165MHz Panel S3 resume Screen Flicker And Reset VGA" }, run.EventLog());
        }

        [Fact]
        public void NpcfOffOn_DisablesThenEnablesPlatformController()
        {
            StubRun run = new StubRun();
            // The platform controller sits under the software devices class.
            run.WriteLines("devices.txt", SoftwareDevices + @" started ACPI\VEN_NVDA&DEV_0820");

            Assert.Equal(0, run.Run("npcfoff"));
            Assert.Equal(SoftwareDevices + @" disabled ACPI\VEN_NVDA&DEV_0820", run.ReadLines("devices.txt")[0]);
            Assert.Equal(0, run.Run("npcfon"));

            // As with ccdoff and ccdon, the two runs together give one Cycle and the device ends
            // started.
            Assert.Equal(Cycle(1, @"ACPI\VEN_NVDA&DEV_0820"), run.ReadLines("devices.log"));
            Assert.Equal(SoftwareDevices + @" started ACPI\VEN_NVDA&DEV_0820", run.ReadLines("devices.txt")[0]);
        }

        [Fact]
        public void Ucsi_CyclesUcsiDeviceWithProblemThenRescans()
        {
            StubRun run = new StubRun();
            // A UCSI device with a problem under the UCM class.
            run.WriteLines("devices.txt", UCM + @" problem ACPI\VEN_USB&DEV_C000;ACPI\USBC000");

            Assert.Equal(0, run.Run("ucsi"));

            Assert.Equal(Cycle(1, @"ACPI\VEN_USB&DEV_C000").Concat(new[] { "rescan" }), run.ReadLines("devices.log"));
            Assert.Equal(new[] { "CC30workaround, USCI Device Disable/Enable" }, run.EventLog());
        }

        [Fact]
        public void DttIsst_CyclesEveryMatchingDeviceWithProblem()
        {
            StubRun run = new StubRun();
            run.WriteLines("devices.txt",
                SystemClass + @" problem ACPI\VEN_INTC&DEV_1041;{DD8E82AE-334B-49A2-AEAE-AEB0FD5C40DD}\INTC1041",
                SoftwareComponent + @" problem SWC\VID8086_DTT_1.0",
                SystemClass + @" started SWC\VID8086_DTT_1.0",
                USB + @" problem SWC\VID8086_DTT_1.0");

            Assert.Equal(0, run.Run("dtt_isst"));

            // Journal is needed because the two devices are cycled by separate threads and their
            // lines interleave.
            Assert.Equal(Cycle(1, @"ACPI\VEN_INTC&DEV_1041"), Journal(run, 1));
            Assert.Equal(Cycle(2, @"SWC\VID8086_DTT_1.0"), Journal(run, 2));
            // Apart from the two cycled devices, the log holds one rescan.
            Assert.Equal(new[] { "rescan" }, run.ReadLines("devices.log").Where(line => !line.Contains(" 1 ") && !line.Contains(" 2 ")));
            // Three Found messages are logged though only two devices are cycled.
            Assert.Equal(3, run.EventLog().Count(line => line.StartsWith("CC30workaround, Found, devicepath=")));
            Assert.Contains("CC30workaround, DeviceDisableEnable, devInst=1 done.", run.EventLog());
            Assert.Contains("CC30workaround, DeviceDisableEnable, devInst=2 done.", run.EventLog());
        }

        [Fact]
        public void Tbt3_CyclesEveryThunderboltDeviceWithProblem()
        {
            StubRun run = new StubRun();
            // Three Thunderbolt devices under the USB class; the middle one has no problem.
            run.WriteLines("devices.txt",
                USB + @" problem USB4\VID_8086&PID_15EF&REV_0000",
                USB + @" started USB4\VID_8086&PID_15EF&REV_0001",
                USB + @" problem USB4\VID_8086&PID_15EF&REV_0002");

            Assert.Equal(0, run.Run("tbt3"));

            Assert.Equal(Cycle(1, @"USB4\VID_8086&PID_15EF&REV_0000"), Journal(run, 1));
            Assert.Equal(Cycle(3, @"USB4\VID_8086&PID_15EF&REV_0002"), Journal(run, 3));
            // Eight lines are two Cycles of four, so the started device 2 is untouched and no
            // rescan is logged.
            Assert.Equal(8, run.ReadLines("devices.log").Length);
            Assert.Contains("CC30workaround, TBT3 Device Disable/Enable ", run.EventLog());
        }

        [Fact]
        public void SnpfOffOn_CyclesNvpcfWithBiosSubCommand34()
        {
            StubRun run = new StubRun();
            string gpu = @"SYSTEM\CurrentControlSet\Enum\PCI\VEN_10DE&DEV_2560&SUBSYS_00011558&REV_A1\4&1";
            // Capabilities 0x14 is 20 in decimal, which GetValue reports as "int:20".
            run.SetValue(gpu, "Capabilities", 0x14);
            run.WriteLines("devices.txt", SoftwareDevices + @" started ACPI\NVDA0820");

            Assert.Equal(0, run.Run("snpf0"));
            // bios.txt reads method 4, sub-command 34 and value 0, matching the "Set WMI 4,
            // Sub-Command 34, Offset= 0" message.
            Assert.Equal(new[] { "4 34 0" }, run.ReadLines("bios.txt"));
            Assert.Equal(SoftwareDevices + @" disabled ACPI\NVDA0820", run.ReadLines("devices.txt")[0]);
            // snpf0 leaves Capabilities at 20 while the device is disabled.
            Assert.Equal("int:20", run.GetValue(gpu, "Capabilities"));
            Assert.Equal(0, run.Run("snpf1"));

            // bios.txt holds only the line of the later run, so each run replaces it.
            Assert.Equal(new[] { "4 34 1" }, run.ReadLines("bios.txt"));
            Assert.Equal(Cycle(1, @"ACPI\NVDA0820"), run.ReadLines("devices.log"));
            Assert.Equal(SoftwareDevices + @" started ACPI\NVDA0820", run.ReadLines("devices.txt")[0]);
            // snpf1 sets Capabilities to 0 besides enabling the device again.
            Assert.Equal("int:0", run.GetValue(gpu, "Capabilities"));
            Assert.Equal(new[] { "CC30workaround, NVPCF OFF", "CC30workaround, Set WMI 4, Sub-Command 34, Offset= 0",
                "CC30workaround, Set WMI 4, Sub-Command 34, Offset= 1", "CC30workaround, NVPCF ON" }, run.EventLog());
        }

        [Fact]
        public void DeviceWithoutStatusOrIds_IsSkipped()
        {
            StubRun run = new StubRun();
            run.WriteLines("devices.txt",
                SystemClass + " started -",
                SystemClass + @" removed PCI\VEN_10DE&DEV_1AEB",
                SystemClass + @" problem PCI\VEN_10DE&DEV_10F9");

            Assert.Equal(0, run.Run("fh"));

            // Only devInst 3 is touched, with one disable and one enable.
            Assert.Equal(new[] { @"disable 3 PCI\VEN_10DE&DEV_10F9", @"enable 3 PCI\VEN_10DE&DEV_10F9" }, run.ReadLines("devices.log"));
        }
    }
}
