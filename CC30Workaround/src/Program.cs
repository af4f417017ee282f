/*
 * Runs one hardware workaround per launch, chosen by the first command-line argument, which Main
 * stores in workaroundFunction and hands to ExecWorkaround. ExecWorkaround compares it in lower
 * case against a fixed list of keywords and runs the first branch whose keyword it contains. Some
 * workarounds write values under HKEY_LOCAL_MACHINE device class or enum keys. Others walk the
 * whole SetupAPI device set, pick devices by class GUID and hardware ID substring, and disable,
 * enable or remove them through CfgMgr32 or SetupAPI. Some then ask for a device tree
 * re-enumeration through ScanForHardwareChanges, and a few hand the device cycle to extra threads.
 * Progress and failures go to the Windows event log through DebugLog.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CC30Workaround
{
    static class Program
    {
        /// <summary>
        /// The scan loops compare SP_DEVINFO_DATA.classGuid against these fields with Guid value
        /// equality. Guid parsing ignores hex case, so ComPort and Ports hold the same value even
        /// though one is written in lower case and the other in upper case.
        /// </summary>
        static Guid ComPort = new Guid("4d36e978-e325-11ce-bfc1-08002be10318");
        static Guid USB = new Guid("36fc9e60-c465-11cf-8056-444553540000");
        static Guid Sensor = new Guid("5175d334-c371-4806-b3ba-71fd53c9258d");

        /// <summary>
        /// Net holds the class GUID that the network registry paths spell out as text, and Display
        /// the one in the display class registry paths. A change to one of these fields does not
        /// change those literal paths.
        /// </summary>
        static Guid Net = new Guid("4D36E972-E325-11CE-BFC1-08002BE10318");
        static Guid CDROM = new Guid("4D36E965-E325-11CE-BFC1-08002BE10318");
        static Guid DiskDrive = new Guid("4D36E967-E325-11CE-BFC1-08002BE10318");
        static Guid Display = new Guid("4D36E968-E325-11CE-BFC1-08002BE10318");
        static Guid FDC = new Guid("4D36E969-E325-11CE-BFC1-08002BE10318");
        static Guid FloppyDisk = new Guid("4D36E980-E325-11CE-BFC1-08002BE10318");
        static Guid HDC = new Guid("4D36E96A-E325-11CE-BFC1-08002BE10318");
        static Guid HIDClass = new Guid("745A17A0-74D3-11D0-B6FE-00A0C90F57DA");
        static Guid IEEE1394 = new Guid("6BDD1FC1-810F-11D0-BEC7-08002BE2092F");
        static Guid Image = new Guid("6BDD1FC6-810F-11D0-BEC7-08002BE2092F");
        static Guid Keyboard = new Guid("4D36E96B-E325-11CE-BFC1-08002BE10318");
        static Guid Modem = new Guid("4D36E96D-E325-11CE-BFC1-08002BE10318");
        static Guid Mouse = new Guid("4D36E96F-E325-11CE-BFC1-08002BE10318");
        static Guid Media = new Guid("4D36E96C-E325-11CE-BFC1-08002BE10318");
        static Guid Ports = new Guid("4D36E978-E325-11CE-BFC1-08002BE10318");
        static Guid SCSIAdapter = new Guid("4D36E97B-E325-11CE-BFC1-08002BE10318");
        static Guid SystemGuid = new Guid("4D36E97D-E325-11CE-BFC1-08002BE10318");
        static Guid MTD = new Guid("4D36E970-E325-11CE-BFC1-08002BE10318");

        /// <summary>
        /// These four classes are tested only by the NPCF routines, FixPDxxPNx_USCI_DisableEnable,
        /// FixPDxxPNx_DTT_ISST_DisableEnable and AX200BT_Device_DisableEnable. A device outside the
        /// class a routine checks is passed over before its hardware ID is ever read.
        /// </summary>
        static Guid SoftwareDevices = new Guid("62F9C741-B25A-46CE-B54C-9BCCCE08B6F2");
        static Guid UCM = new Guid("e6f1aa1c-7f3b-4473-b2e8-c97d8ac71d53");
        static Guid Software_Component = new Guid("5c4c3332-344d-483c-8739-259e934c9cc8");
        static Guid Bluetooth = new Guid("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");

        /// <summary>
        /// This struct is declared but nothing in this program passes it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public int dwData;
            public int cbData;
            public uint lpData;
        }

        /// <summary>
        /// The scans pass only DIGCF_ALLCLASSES, so the set spans every setup class. Because
        /// DIGCF_PRESENT is not set, it also holds devices that are installed but not attached,
        /// which is why each scan treats a failed CM_Get_DevNode_Status as a device to skip.
        /// </summary>
        const UInt32 DIGCF_DEFAULT = 0x00000001;
        const UInt32 DIGCF_PRESENT = 0x00000002;
        const UInt32 DIGCF_ALLCLASSES = 0x00000004;
        const UInt32 DIGCF_PROFILE = 0x00000008;
        const UInt32 DIGCF_DEVICEINTERFACE = 0x00000010;

        /// <summary>
        /// GetStringPropertyForDevice returns null when the last error after a property read is
        /// this code. That happens when the device has no value for the requested property, and
        /// callers then skip the device.
        /// </summary>
        const UInt32 ERROR_INVALID_DATA = 13;
        /// <summary>
        /// SetupDiEnumDeviceInfo reports this code when the index runs past the last device.
        /// </summary>
        const UInt32 ERROR_NO_MORE_ITEMS = 259;
        const UInt32 ERROR_ELEMENT_NOT_FOUND = 1168;


        /// <summary>
        /// Placed in SP_CLASSINSTALL_HEADER.InstallFunction, it tells SetupDiSetClassInstallParams
        /// that the block that follows is an SP_PROPCHANGE_PARAMS. SetupDiChangeState then applies
        /// the Enable or Disable held in that block. FixNH50Ax_HDA is the only routine that builds
        /// one.
        /// </summary>
        const UInt32 DIF_PROPERTYCHANGE = 0x000012;
        /// <summary>
        /// This header opens every class-install parameter block. Its cbSize is the header's own
        /// size of 8 bytes, not the size of the enclosing block, and SetupAPI rejects the call if
        /// it holds anything else.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_CLASSINSTALL_HEADER
        {
            public UInt32 cbSize;
            public UInt32 InstallFunction;
        }
        /// <summary>
        /// Identifies one device within an information set. cbSize must hold the marshaled size
        /// before a SetupAPI call reads the struct: 4 + 16 + 4 + pointer size, padded, which is 32
        /// bytes in a 64-bit process and 28 in a 32-bit one. devInst is the devnode handle that the
        /// CfgMgr32 calls take, and that is also what the worker threads receive.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public UInt32 cbSize;
            public Guid classGuid;
            public UInt32 devInst;
            public IntPtr reserved;
        }

        /// <summary>
        /// Values for SP_PROPCHANGE_PARAMS.StateChange. FixNH50Ax_HDA sets Disable, applies it,
        /// then switches the same block to Enable and applies it again.
        /// </summary>
        internal enum StateChangeAction
        {
            Enable = 1,
            Disable = 2,
            PropChange = 3,
            Start = 4,
            Stop = 5
        }
        /// <summary>
        /// Scope values for SP_PROPCHANGE_PARAMS. With ConfigSpecific and HwProfile 0, the state
        /// change targets the current hardware profile rather than all profiles.
        /// </summary>
        internal enum Scopes
        {
            Global = 0x00000001,
            ConfigSpecific = 0x00000002,
            ConfigGeneral = 0x00000004
        }
        /// <summary>
        /// Property-change block passed to SetupDiSetClassInstallParams: the 8-byte header followed
        /// by three 4-byte fields, 20 bytes in all. The whole 20 is what the caller passes as
        /// ClassInstallParamsSize, while the header keeps its own 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public UInt32 StateChange;
            public UInt32 Scope;
            public UInt32 HwProfile;
        }

        /// <summary>
        /// Fills deviceInfoData for the device at memberIndex, counting from 0. Once the index
        /// passes the last device the call fails with ERROR_NO_MORE_ITEMS, and every scan loop here
        /// ends on that code.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(
            IntPtr deviceInfoSet,
            uint memberIndex,
            out SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// Frees a set returned by SetupDiGetClassDevsW. Each scan calls it in its finally block
        /// when the handle is non-zero, so the set is released on return, on break and on exception
        /// alike.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);


        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiSetClassInstallParams(
                  IntPtr deviceInfoSet,
        [In] ref SP_DEVINFO_DATA deviceInfoData,
        [In] ref SP_PROPCHANGE_PARAMS classInstallParams,
        uint ClassInstallParamsSize);

        /// <summary>
        /// Builds the device information set that each scan walks by index. The Guid.Empty passed
        /// by reference does not narrow the set when DIGCF_ALLCLASSES is given, so the scans filter
        /// by classGuid themselves.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevsW(
            [In] ref Guid ClassGuid,
            [MarshalAs(UnmanagedType.LPWStr)] string Enumerator,
            IntPtr parent,
            uint flags);

        /// <summary>
        /// Applies the class-install parameters most recently set for the device. The order is
        /// fixed: SetupDiSetClassInstallParams first, then this call, once per state change.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiChangeState(
            IntPtr deviceInfoSet,
        [In] ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// Called only in FixNH50Ax_USB31, where it is followed 2 s later by SetupDiChangeState on
        /// the same device data.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern Boolean SetupDiRemoveDevice(
    IntPtr deviceInfoSet,
    [In] ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// Copies up to PropertyBufferSize bytes of the property into PropertyBuffer and sets
        /// RequiredSize to the number of bytes the full value needs. GetStringPropertyForDevice
        /// reads RequiredSize to decide whether to read a second time with a larger buffer.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiGetDeviceRegistryPropertyW(
            IntPtr DeviceInfoSet,
            [In] ref SP_DEVINFO_DATA DeviceInfoData,
            UInt32 Property,
            out UInt32 PropertyRegDataType,
            IntPtr PropertyBuffer,
            UInt32 PropertyBufferSize,
            [In, Out] ref UInt32 RequiredSize);

        /// <summary>
        /// Fills pulStatus with DN_ flags and pulProblemNumber with a problem code for the devnode.
        /// A return other than CR_SUCCESS is taken by every scan as a device that is not present,
        /// and that device is skipped.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern int CM_Get_DevNode_Status(ref int pulStatus, ref int pulProblemNumber, uint dnDevInst,
               Int32 ulFlags);

        /// <summary>
        /// Property codes for SetupDiGetDeviceRegistryPropertyW. Only SPDRP_HARDWAREID is read
        /// here, and its value is a list of NUL-terminated strings rather than a single string.
        /// </summary>
        public enum SPDRP : int
        {
            SPDRP_DEVICEDESC = 0,
            SPDRP_HARDWAREID = 1,
            SPDRP_COMPATIBLEIDS = 2,
            SPDRP_UNUSED0 = 3,
            SPDRP_SERVICE = 4,
            SPDRP_UNUSED1 = 5,
            SPDRP_UNUSED2 = 6,
            SPDRP_CLASS = 7,
            SPDRP_CLASSGUID = 8,
            SPDRP_DRIVER = 9,
            SPDRP_CONFIGFLAGS = 0x0000000A,
            SPDRP_MFG = 0x0000000B,
            SPDRP_FRIENDLYNAME = 0x0000000C,
            SPDRP_LOCATION_INFORMATION = 0x0000000D,
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E,
            SPDRP_CAPABILITIES = 0x0000000F,
            SPDRP_UI_NUMBER = 0x00000010,
            SPDRP_UPPERFILTERS = 0x00000011,
            SPDRP_LOWERFILTERS = 0x00000012,
            SPDRP_BUSTYPEGUID = 0x00000013,
            SPDRP_LEGACYBUSTYPE = 0x00000014,
            SPDRP_BUSNUMBER = 0x00000015,
            SPDRP_ENUMERATOR_NAME = 0x00000016,
            SPDRP_SECURITY = 0x00000017,
            SPDRP_SECURITY_SDS = 0x00000018,
            SPDRP_DEVTYPE = 0x00000019,
            SPDRP_EXCLUSIVE = 0x0000001A,
            SPDRP_CHARACTERISTICS = 0x0000001B,
            SPDRP_ADDRESS = 0x0000001C,
            SPDRP_UI_NUMBER_DESC_FORMAT = 0X0000001D,
            SPDRP_DEVICE_POWER_DATA = 0x0000001E,
            SPDRP_REMOVAL_POLICY = 0x0000001F,
            SPDRP_REMOVAL_POLICY_HW_DEFAULT = 0x00000020,
            SPDRP_REMOVAL_POLICY_OVERRIDE = 0x00000021,
            SPDRP_INSTALL_STATE = 0x00000022,
            SPDRP_LOCATION_PATHS = 0x00000023,

        }

        [DllImport("User32.dll")]
        static extern Int32 SendMessage(int hWnd, int Msg, int wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32.dll")]
        static extern int FindWindow(string lpClassName, string lpWindowName);

        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retStr, int bufferSize, string filePath);
        [DllImport("DataAddress.dll")]
        static extern UInt32 DataAddress(IntPtr data1);

        /// <summary>
        /// Given a null device ID and flag 0, this returns the root of the device tree in DevInst.
        /// ScanForHardwareChanges depends on that to start the re-enumeration from the top.
        /// </summary>
        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNode")]
        public static extern UInt32 CM_Locate_DevNode(ref UInt32 DevInst,  String pDeviceID,UInt32 Flags);

        /// <summary>
        /// Asks the Plug and Play manager to re-enumerate the devnode and the devices below it.
        /// With flag 4 the call returns once the request is queued, not when enumeration ends.
        /// </summary>
        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Reenumerate_DevNode", SetLastError = true)]
        public static extern UInt32 CM_Reenumerate_DevNode( UInt32 DevInst,  UInt32 Flags);

        /// <summary>
        /// This call and CM_Enable_DevNode return CONFIGRET codes, where 0 means success. The
        /// callers store the code in hr and go on to the next timed step.
        /// </summary>
        [DllImport("CfgMgr32.dll", SetLastError = true)]
        public static extern int CM_Disable_DevNode(uint dnDevInst, uint ulFlags);

        [DllImport("CfgMgr32.dll", SetLastError = true)]
        public static extern int CM_Enable_DevNode(uint dnDevInst, uint ulFlags);

        [DllImport("Setupapi", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr SetupDiOpenDevRegKey(IntPtr hDeviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint scope, uint hwProfile, uint parameterRegistryValueKind, uint samDesired);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int RegQueryValueEx(IntPtr hKey, string lpValueName, Int32 lpReserved, out UInt32 lpType, byte[] lpData, ref UInt32 lpcbData);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern int RegCloseKey(IntPtr hKey);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupUninstallOEMInf(
            string InfFileName,
            SetupUOInfFlags Flags,
            IntPtr Reserved);

        private enum SetupUOInfFlags : uint
        {
            NONE = 0,
            SUOI_FORCEDELETE = 1,
        }

        /// <summary>
        /// Holds the first command-line argument, or an empty string when none is given. An empty
        /// string contains none of the keywords, so ExecWorkaround logs it as an unknown function.
        /// </summary>
        public static string workaroundFunction = "";
        [STAThread]
        static void Main(string[] args)
        {
            // Only args[0] is read, and any further arguments have no effect.
            if (args.Length != 0)
            {
                workaroundFunction = args[0];
            }
            
            ExecWorkaround(workaroundFunction);
        }

        /// <summary>
        /// The tests run in the order written, and the first keyword found anywhere in the lowered
        /// argument wins. A keyword added later must not contain an earlier one, and an argument
        /// may match by accident: "fpmrc" runs the "rc" branch because that test comes first.
        /// </summary>
        public static void ExecWorkaround(string function)
        {
            if (function.ToLower().Contains("utp"))
            {
                UncheckFingerPrintReaderSavePower();
            }
            else if (function.ToLower().Contains("dlp"))
            {
                // "dlp" writes "0" on the first adapter key holding PowerSavingMode and then
                // stops. "elp" visits every adapter key and also writes values on two fixed device
                // instance paths.
                DisableNetworkPowerSavingMode();
            }
            else if (function.ToLower().Contains("elp"))
            {
                EnableNetworkPowerSavingMode();
            }
            else if (function.ToLower().Contains("rc"))
            {
                // The card reader cycle runs first and is logged. After a 5 s pause the whole tree
                // is re-enumerated, so the rescan starts well after the final enable call.
                FixNLxxRU_CardReader_DisableEnable();
                DebugLog("CC30workaround, CardReader_DisableEnable");
                System.Threading.Thread.Sleep(5000);
                ScanForHardwareChanges();
                DebugLog("CC30workaround, ScanForHardwareChanges");
            }
            else if (function.ToLower().Contains("fh"))
            {
                // Each of the three routines walks the full device set again. The 1 s pause
                // separates FixNH50Ax_USB31, which may remove a device, from FixNH50ADS_USB31,
                // which cycles a different hardware ID. The single log line comes after all three.
                FixNH50Ax_HDA();
                FixNH50Ax_USB31();
                System.Threading.Thread.Sleep(1000);
                FixNH50ADS_USB31();
                DebugLog("CC30workaround, Fix HDA");
            }
            else if (function.ToLower().Contains("fpm"))
            {
                // The mouse cycle ends within its own 1 s gap. The 2 s pause then passes before
                // the tree is re-enumerated.
                FixNHxxEREP_PS2Mouse_DisableEnable();
                System.Threading.Thread.Sleep(2000);
                ScanForHardwareChanges();
                DebugLog("CC30workaround, fix PS2 Mouse");
            }
            else if (function.ToLower().Contains("ccdon"))
            {
                // V150PNxSetCCD acts only on 1 or 0. These two branches are its only callers, and
                // the log line is written whether or not a matching device was found.
                V150PNxSetCCD(1);
                DebugLog("CC30workaround, CCD On");
            }
            else if (function.ToLower().Contains("ccdoff"))
            {
                V150PNxSetCCD(0);
                DebugLog("CC30workaround, CCD Off");
            }
            else if (function.ToLower().Contains("rdl"))
            {
                // This only writes a registry value on each numbered display adapter key. No
                // device is restarted here, so any effect waits for the driver to read the key
                // again.
                NP60HPHL_RemoveHDRLimit();
                DebugLog("CC30workaround, Unlock HDR Limit");
            }
            else if (function.ToLower().Contains("fs3fs"))
            {
                NP60PNPHL_FixS3ResumeScreenFlicker();
                DebugLog("CC30workaround, Fix 165MHz Panel S3 resume Screen Flicker");
            }
            else if (function.ToLower().Contains("165owa"))
            {
                // Audio is disabled first. Then the display registry value is written and the
                // display device is cycled, audio is enabled again and the tree is rescanned, with
                // 100 ms between the steps.
                RealtekAudioDisableEnable(false);
                System.Threading.Thread.Sleep(100);
                NP60PNPHL_FixS3ResumeScreenFlickerAndDisableEnableIntelVGA();
                System.Threading.Thread.Sleep(100);
                RealtekAudioDisableEnable(true);
                System.Threading.Thread.Sleep(100);
                ScanForHardwareChanges();
                DebugLog("CC30workaround, Fix 165MHz Panel S3 resume Screen Flicker And Reset VGA");
            }
            else if (function.ToLower().Contains("npcfon"))
            {
                V150PNxSetNPCF(1);
            }
            else if (function.ToLower().Contains("npcfoff"))
            {
                V150PNxSetNPCF(0);
            }
            else if (function.ToLower().Contains("c2"))
            {
                // 2 * 60 * 1000 = 120000 ms, so the WMI call is made two minutes after the process
                // starts.
                System.Threading.Thread.Sleep(2 * 60 * 1000);
                FixNH5xJNx_Unlock_C2();
                DebugLog("CC30workaround, Fix Unlock C2");
            }
            else if (function.ToLower().Contains("ucsi"))
            {
                // The 15000 ms wait comes before the device scan. The 100 ms wait afterwards
                // separates the cycle from the rescan.
                System.Threading.Thread.Sleep(15000);
                FixPDxxPNx_USCI_DisableEnable();
                System.Threading.Thread.Sleep(100);
                ScanForHardwareChanges();
                DebugLog("CC30workaround, USCI Device Disable/Enable");
            }
            else if (function.ToLower().Contains("dtt_isst"))
            {
                // FixPDxxPNx_DTT_ISST_DisableEnable starts DeviceDisableEnable threads without
                // waiting for them. The rescan 100 ms later can therefore run while those threads
                // are still inside their 2.2 s of sleeps.
                System.Threading.Thread.Sleep(15000);
                FixPDxxPNx_DTT_ISST_DisableEnable();
                System.Threading.Thread.Sleep(100);
                ScanForHardwareChanges();
                DebugLog("CC30workaround, DTT/iSST Device Disable/Enable");
            }
            else if (function.ToLower().Contains("tbt3"))
            {
                // After a 10 s wait the TBT3 scan runs. Any cycle it starts runs on its own
                // thread, so the log line may be written before that cycle finishes.
                System.Threading.Thread.Sleep(10000);
                Check_TBT3_Device_DisableEnable();
                DebugLog("CC30workaround, TBT3 Device Disable/Enable ");
            }
            else if (function.ToLower().Contains("clsp"))
            {
                // The first test, for "0", wins over the one for "1": "clsp1" passes 1, while
                // "clsp10" contains "0" and passes 0. An argument holding neither digit does
                // nothing and writes no log line.
                if (function.ToLower().Contains("0"))
                {
                    CheckRealtekLanPowerSaving(0);
                }
                else if (function.ToLower().Contains("1"))
                {
                    CheckRealtekLanPowerSaving(1);
                }
            }
            else if (function.ToLower().Contains("snpf"))
            {
                // Uses the same digit test as the "clsp" branch: "snpf0" disables and "snpf1"
                // enables, and an argument with neither digit does nothing.
                if (function.ToLower().Contains("0"))
                {
                    NVPCF_DisableEnable(false);
                }
                else if (function.ToLower().Contains("1"))
                {
                    NVPCF_DisableEnable(true);
                }
            }
            else if (function.ToLower().Contains("dnvr"))
            {
                SetDeviceRemovable();
            }
            else
            {
                // The logged text is the argument as given, before it was lowered for matching.
                DebugLog("CC30workaround, Unknown function=" + function);
            }


        }

        /// <summary>
        /// Creates a new EventLog on each call and writes one information entry to the "OutLog" log
        /// under the "PowerBIOSServer_Out" source. If that source is not yet registered, WriteEntry
        /// registers it, which needs administrative rights. A failure here throws to whatever
        /// workaround called it.
        /// </summary>
        public static void DebugLog(string log)
        {
            EventLog ev = new EventLog();
            ev.Source = "PowerBIOSServer_Out";
            ev.Log = "OutLog";
            ev.WriteEntry(log);
        }

        //Disable network power saving mode
        static void DisableNetworkPowerSavingMode()
        {
            // This class key holds one subkey per adapter instance, named with digits such as
            // "0000", plus a "Properties" subkey that the loop skips.
            string lanKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

            string tmpKey = null;
            RegistryKey hklm = Registry.LocalMachine;
            RegistryKey search = hklm.OpenSubKey(lanKey,true);
            RegistryKey deviceKey = null;
            // The class key is opened for writing. The values themselves are written through
            // Registry.SetValue on the instance key's full name.
            string [] regSubKey = search.GetSubKeyNames();

            foreach(string keyName in regSubKey)
            {
                // Skips the "Properties" subkey, as EnableNetworkPowerSavingMode does, because it
                // is not an adapter instance.
                if (keyName.ToLower().Equals("properties"))
                {
                    continue;
                }
                // The instance key is opened read-only. That is why the write goes through
                // Registry.SetValue with the key's full name, which ToString returns beginning
                // with "HKEY_LOCAL_MACHINE\".
                deviceKey = search.OpenSubKey(keyName);
                if (deviceKey.GetValue("PowerSavingMode") != null)
                {
                    tmpKey = deviceKey.ToString();
                    // A string argument makes SetValue store REG_SZ, so the value is stored as the
                    // text "0". EnableNetworkPowerSavingMode writes "1" the same way.
                    Registry.SetValue(tmpKey, "PowerSavingMode", "0");
                    DebugLog("CC30workaround, Disable Realtek PCIe GBE Family Controller, PowerSavingMode=0");
                    deviceKey.Close();
                    // Only the first adapter key holding PowerSavingMode is changed. Adapters
                    // listed after it keep their setting.
                    break;
                }
                deviceKey.Close();
            }
            search.Close();
        }

        //Enable network power saving mode
        static void EnableNetworkPowerSavingMode()
        {
            // Every adapter key except "Properties" is visited, unlike in the disable path. A
            // value is written only when its name already exists in that key, so no new value is
            // ever created there.
            string lanKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

            string tmpKey = null;
            RegistryKey hklm = Registry.LocalMachine;
            RegistryKey search = hklm.OpenSubKey(lanKey,true);
            RegistryKey deviceKey = null;
            string [] regSubKey = search.GetSubKeyNames();

            foreach(string keyName in regSubKey)
            {
                if (keyName.ToLower().Equals("properties"))
                {
                    continue;
                }
                deviceKey = search.OpenSubKey(keyName);
                string [] subValueList = deviceKey.GetValueNames();

                // Resets for each adapter key. The inner loop stops once both PowerSavingMode and
                // PnPCapabilities have been written.
                bool findPowerSavingMode = false;
                bool findPnPCapabilities = false;
                // A value name is matched exactly and is case-sensitive here, so "powersavingmode"
                // in another case would not match.
                foreach(string subValue in subValueList)
                {
                    if (subValue.Equals("PowerSavingMode"))
                    {
                        tmpKey = deviceKey.ToString();
                        Registry.SetValue(tmpKey, "PowerSavingMode", "1");
                        DebugLog("CC30workaround, Enable Realtek PCIe GBE Family Controller, PowerSavingMode=1");
                        findPowerSavingMode = true;
                    }

                    // PnPCapabilities is written on the adapter key in which it is found.
                    if (subValue.Equals("PnPCapabilities"))
                    {
                        // Stores 256, which is 0x100, as a REG_DWORD, replacing whatever
                        // PnPCapabilities held before.
                        Registry.SetValue(deviceKey.ToString(), "PnPCapabilities", 256, Microsoft.Win32.RegistryValueKind.DWord);
                        DebugLog("CC30workaround, Enable Realtek PCIe GBE Family Controller, PnPCapabilities=1");
                        findPnPCapabilities = true;
                    }

                    if (findPowerSavingMode == true && findPnPCapabilities == true)
                    {
                        break;
                    }

                }
                deviceKey.Close();
            }

            //enable Modern Standby nPower Control
            //VEN_10EC&DEV_8168&SUBSYS_96001558
            string lanKey96001558 = @"SYSTEM\ControlSet001\Enum\PCI\VEN_10EC&DEV_8168&SUBSYS_96001558&REV_15\01000000684CE00000\Device Parameters\WDF";
            // A null result means this exact device instance is absent, and the block is skipped.
            RegistryKey search96001558 = hklm.OpenSubKey(lanKey96001558, true);

            if (search96001558 != null)
            {
                // IdleInWorkingState and WakeFromSleepState are each set to DWORD 1 only if that
                // name is already present in the WDF key. The block below repeats this for a
                // second fixed instance path.
                string[] subValueList96001558 = search96001558.GetValueNames();
                foreach (string subValue in subValueList96001558)
                {
                    if (subValue.Equals("IdleInWorkingState"))
                    {
                        tmpKey = search96001558.ToString();
                        Registry.SetValue(tmpKey, "IdleInWorkingState", 1, Microsoft.Win32.RegistryValueKind.DWord);
                        DebugLog("CC30workaround, Enable Realtek PCIe GBE Family Controller, IdleInWorkingState=1");
                    }

                    if (subValue.Equals("WakeFromSleepState"))
                    {
                        tmpKey = search96001558.ToString();
                        Registry.SetValue(tmpKey, "WakeFromSleepState", 1, Microsoft.Win32.RegistryValueKind.DWord);
                        DebugLog("CC30workaround, Enable Realtek PCIe GBE Family Controller, WakeFromSleepState=1");
                    }
                }
            }
            //VEN_10EC&DEV_8168&SUBSYS_A5011558
            string lanKeyA5011558 = @"SYSTEM\ControlSet001\Enum\PCI\VEN_10EC&DEV_8168&SUBSYS_A5011558&REV_15\01000000684CE00000\Device Parameters\WDF";
            // Same instance name and WDF subkey as the path above, but a different subsystem ID.
            // Each path is handled on its own, and either one may be missing.
            RegistryKey searchA5011558 = hklm.OpenSubKey(lanKeyA5011558, true);

            if (searchA5011558 != null)
            {
                string[] subValueListA5011558 = searchA5011558.GetValueNames();
                foreach (string subValue in subValueListA5011558)
                {
                    if (subValue.Equals("IdleInWorkingState"))
                    {
                        tmpKey = searchA5011558.ToString();
                        Registry.SetValue(tmpKey, "IdleInWorkingState", 1, Microsoft.Win32.RegistryValueKind.DWord);
                        DebugLog("CC30workaround, Enable Realtek PCIe GBE Family Controller, IdleInWorkingState=1");
                    }

                    if (subValue.Equals("WakeFromSleepState"))
                    {
                        tmpKey = searchA5011558.ToString();
                        Registry.SetValue(tmpKey, "WakeFromSleepState", 1, Microsoft.Win32.RegistryValueKind.DWord);
                        DebugLog("CC30workaround, Enable Realtek PCIe GBE Family Controller, WakeFromSleepState=1");
                    }
                }
            }

        }

        //Uncheck FingerPrintReader Save Power
        //Disable Selective suspend
        static void UncheckFingerPrintReaderSavePower()
        {
            // The instance path is fixed. On a machine where the device has another instance ID
            // the key does not open, and only the null case is logged.
            string fingerPrintKey = @"SYSTEM\CurrentControlSet\Enum\USB\VID_04F3&PID_0C63\5&2698d51a&0&5\Device Parameters\WDF";

            RegistryKey pRegKey = Registry.LocalMachine;
            pRegKey = pRegKey.OpenSubKey(fingerPrintKey, true);
            if (pRegKey != null)
            {
                // An int argument makes SetValue store REG_DWORD, so 0 is written as a number and
                // not as text.
                pRegKey.SetValue("IdleInWorkingState", 0);
                DebugLog("CC30workaround, UncheckFingerPrintReaderSavePower, IdleInWorkingState=0");
                pRegKey.Close();
            }
            else
            {
                DebugLog("CC30workaround, UncheckFingerPrintReaderSavePower, pRegKey=null");
            }
                
        }

        /// <summary>
        /// A lasterror of -1 means the code is read from Marshal.GetLastWin32Error at this moment.
        /// The call must therefore follow directly after the P/Invoke it checks. Any non-zero code
        /// throws ApplicationException: CheckError("x", 13) throws with "Code 13: x", and the scan
        /// routines' catch blocks turn that into a silent return.
        /// </summary>
        static void CheckError(string message, int lasterror = -1)
        {
            int error = lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror;
            if (error != 0) throw new ApplicationException(
            string.Format("Error disabling hardware device (Code {0}): {1}", error, message));
        }

        /// <summary>
        /// devdata arrives by value, so the ref passed inside points at a local copy. The property
        /// comes back decoded as UTF-16. For SPDRP_HARDWAREID the decoded string keeps the NUL
        /// after each ID, so a Contains test can match any of the device's IDs.
        /// </summary>
        static string GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, UInt32 propId)
        {
            UInt32 propType = 0;
            uint bufferSize = 0;
            IntPtr pBuff = IntPtr.Zero;
            try
            {
                // 512 bytes hold 256 UTF-16 characters, including the NUL separators of a string
                // list.
                const uint buffSize = 4 * 128;
                pBuff = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)buffSize);
                // bufferSize receives the byte count the property needs. A property that needs
                // more than buffSize is read again into a buffer of that size. Only that many
                // bytes are copied and decoded.
                bufferSize = 0;
                SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out propType, pBuff, buffSize, ref bufferSize);
                // For example, a hardware ID list needing 700 bytes sets bufferSize to 700 on the
                // first call. The 512-byte buffer is then freed, 700 bytes are allocated and the
                // property is read again.
                if (bufferSize > buffSize)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuff);
                    pBuff = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)bufferSize);
                    SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out propType, pBuff, bufferSize, ref bufferSize);
                }
                // Exactly bufferSize bytes are copied and decoded. When the property read reports
                // 0 bytes, the array is empty and decodes to an empty string.
                byte[] retBuff = new byte[bufferSize];
                System.Runtime.InteropServices.Marshal.Copy(pBuff, retBuff, 0, (int)bufferSize);
                // Marshal.Copy is not a P/Invoke call, so the code read here still belongs to the
                // last property read. ERROR_INVALID_DATA yields null, and any other non-zero code
                // throws through CheckError.
                int error = Marshal.GetLastWin32Error();
                if (error == ERROR_INVALID_DATA) return null;
                CheckError("SetupDiGetDeviceProperty", error);
                return Encoding.Unicode.GetString(retBuff);
            }
            finally
            {
                // The finally frees whichever buffer is current, whether that is the first
                // 512-byte one or the reallocated one.
                if (pBuff != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuff);
                }
            }
        }
        /// <summary>
        /// Returns -1 if the root devnode cannot be located, -2 if the re-enumeration request
        /// fails, and 0 once the request is accepted. Because the asynchronous flag is used, 0 does
        /// not mean enumeration has finished.
        /// </summary>
        public static int ScanForHardwareChanges()
        {
            UInt32 status;
            UInt32 rootDevInst = 0;
            status = CM_Locate_DevNode(ref rootDevInst, null, CM_LOCATE_DEVNODE_NORMAL); //hardware tree root
            if (status != CR_SUCCESS)
            {
                return -1;   //can not locate root device instance
            }
            // 0x00000004 is the asynchronous flag, so this call queues the work and returns at
            // once.
            status = CM_Reenumerate_DevNode(rootDevInst, 0x00000004); //CM_REENUMERATE_ASYNCHRONOUS
            if (status != CR_SUCCESS)
            {
                return -2;   //fail reenumerate root's child device instances
            }
            return 0;
        }


        /// <summary>
        /// CfgMgr32 calls return 0 on success, and every status check here compares against this
        /// value.
        /// </summary>
        private const int CR_SUCCESS = 0x00000000;
        /// <summary>
        /// These Device* values are not used by this program.
        /// </summary>
        const int DeviceFailed = 0x00000000;
        const int DeviceDisabled = 0x00000001;
        const int DeviceStopping = 0x00000002;
        const int DeviceRunning = 0x00000003;
        const int DeviceProblem = 0x00000004;
        /// <summary>
        /// This bit is set in the devnode status when the device has a problem code, and it is
        /// tested with a mask. A status of 0x0180640A has 0x400 set and counts as a problem, while
        /// 0x0180600A does not.
        /// </summary>
        private const int DN_HAS_PROBLEM = 0x00000400;
        private const int CM_PROB_DISABLED = 0x00000016;
        private const int DN_PRIVATE_PROBLEM = 0x00008000;
        private const int DN_STARTED = 0x00000008;
        private const int CM_LOCATE_DEVNODE_NORMAL = 0x00000000;

        /// <summary>
        /// Scans for the first System-class device whose hardware IDs contain either pattern. If
        /// its devnode reports DN_HAS_PROBLEM, the device is disabled and re-enabled through
        /// class-install parameters with a 2 s gap. The first match whose status can be read ends
        /// the method, whether or not it had a problem.
        /// </summary>
        private static void FixNH50Ax_HDA()
        {
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                // The return value of SetupDiEnumDeviceInfo is ignored. The loop ends only when
                // the last error reads ERROR_NO_MORE_ITEMS. The index advances in the for header,
                // so "continue" moves on to the next device.
                for (; ; i++)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    // Only System-class devices have their hardware ID read, so a device of any
                    // other class is passed over without a property call.
                    if (devdata.classGuid == SystemGuid)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            if (devicingInfo.Contains("PCI\\VEN_10DE&DEV_1AEB") || devicingInfo.Contains("PCI\\VEN_10DE&DEV_10F9"))
                            {
                                int devicestatus = 0, probnum = 0;
                                // CM_LOCATE_DEVNODE_NORMAL is 0 and is reused here as the status
                                // call's ulFlags.
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    // In this for loop the index advances in the header, so
                                    // continue moves on to the next device.
                                    continue;
                                }

                                if ((devicestatus & DN_HAS_PROBLEM) != 0)
                                {
                                    DebugLog("Fix " + devicingInfo);
                                    SP_CLASSINSTALL_HEADER header = new SP_CLASSINSTALL_HEADER();
                                    header.cbSize = (uint)Marshal.SizeOf(header);
                                    header.InstallFunction = DIF_PROPERTYCHANGE;
                                    SP_PROPCHANGE_PARAMS parms = new SP_PROPCHANGE_PARAMS();
                                    parms.ClassInstallHeader = header;
                                    parms.StateChange = (uint)StateChangeAction.Disable;
                                    parms.Scope = (uint)Scopes.ConfigSpecific;
                                    parms.HwProfile = 0;

                                    // The size passed is the whole 20-byte block, while
                                    // header.cbSize stays at 8. SetupAPI checks both values.
                                    SetupDiSetClassInstallParams(hDev, ref devdata, ref parms, (uint)Marshal.SizeOf(parms));
                                    CheckError("SetupDiSetClassInstallParams");
                                    SetupDiChangeState(hDev, ref devdata);
                                    CheckError("SetupDiChangeState");
                                    // The 2 s sleep separates the Disable change from the Enable
                                    // change, which reuses the same parms with only StateChange
                                    // switched.
                                    System.Threading.Thread.Sleep(2000);

                                    parms.StateChange = (uint)StateChangeAction.Enable;
                                    SetupDiSetClassInstallParams(hDev, ref devdata, ref parms, (uint)Marshal.SizeOf(parms));
                                    CheckError("SetupDiSetClassInstallParams");
                                    SetupDiChangeState(hDev, ref devdata);
                                    CheckError("SetupDiChangeState");
                                }
                                // The return follows the first matched device whose status could
                                // be read, so later matching devices are not examined.
                                return;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception, including one thrown by CheckError, ends the scan quietly. The
                // finally still releases the device set.
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }
        /// <summary>
        /// Scans for the first USB-class device matching either pattern. If its devnode reports
        /// DN_HAS_PROBLEM, the device is removed from the set, and after 2 s SetupDiChangeState is
        /// called on the same device data. The first match whose status can be read ends the
        /// method.
        /// </summary>
        private static void FixNH50Ax_USB31()
        {
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ; i++)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    if (devdata.classGuid == USB)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            if (devicingInfo.Contains("PCI\\VEN_10DE&DEV_1AEC") || devicingInfo.Contains("PCI\\VEN_10DE&DEV_1ADA"))
                            {
                                int devicestatus = 0, probnum = 0;
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    continue;
                                }

                                if ((devicestatus & DN_HAS_PROBLEM) != 0)
                                {
                                    DebugLog("Fix " + devicingInfo);
                                    // Only SetupDiChangeState is checked with CheckError.
                                    // SetupDiRemoveDevice is called without a check on its result.
                                    SetupDiRemoveDevice(hDev, ref devdata);
                                    System.Threading.Thread.Sleep(2000);
                                    SetupDiChangeState(hDev, ref devdata);
                                    CheckError("SetupDiChangeState");
                                }
                                return;
                            }
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }

        /// <summary>
        /// Scans for the first USB-class device matching this one pattern. There is no problem
        /// check: a readable status is enough for a disable and an enable 500 ms apart.
        /// </summary>
        private static void FixNH50ADS_USB31()
        {
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ; i++)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    if (devdata.classGuid == USB)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            if (devicingInfo.Contains("PCI\\VEN_10DE&DEV_1ADB"))
                            {
                                int devicestatus = 0, probnum = 0;
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    continue;
                                }

                                // Flag 0 means no extra disable flags are set.
                                hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                System.Threading.Thread.Sleep(500);
                                hr = CM_Enable_DevNode(devdata.devInst, 0x00000000);

                                return;
                            }
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }

        /// <summary>
        /// Scans MTD- and SCSIAdapter-class devices for any of three hardware ID patterns. The
        /// first match whose status can be read is disabled three times, 100 ms apart, then
        /// re-enabled after 2 s, and that ends the method.
        /// </summary>
        public static void FixNLxxRU_CardReader_DisableEnable()
        {
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ; i++)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    // A device in either class qualifies, so the pattern test decides which of
                    // them is cycled.
                    if (devdata.classGuid == MTD || devdata.classGuid == SCSIAdapter)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            if (devicingInfo.Contains("PCI\\VEN_1217&DEV_8621") || devicingInfo.Contains("PCI\\VEN_10EC&DEV_522A")
                                || devicingInfo.Contains("PCI\\VEN_10EC&DEV_5287"))
                            {
                                int devicestatus = 0, probnum = 0;
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    continue;
                                }

                                // The three disable calls come 100 ms apart, and then a single
                                // enable follows after 2 s.
                                hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                System.Threading.Thread.Sleep(100);
                                hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                System.Threading.Thread.Sleep(100);
                                hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                System.Threading.Thread.Sleep(2000);
                                hr = CM_Enable_DevNode(devdata.devInst, 0x00000000);

                                // The return follows the first cycled device, so a second matching
                                // card reader is left untouched.
                                return;
                            }
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }

        /// <summary>
        /// Here the index advances at the loop bottom and before the "continue". Any "continue"
        /// added inside the loop must advance it too, or the same index is retried forever.
        /// </summary>
        public static void FixNHxxEREP_PS2Mouse_DisableEnable()
        {
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ;)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    // Only Mouse-class devices are examined. Any one of the three hardware ID
                    // patterns selects a device.
                    if (devdata.classGuid == Mouse)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            if (devicingInfo.Contains("ACPI\\VEN_SYNA&DEV_1201") || devicingInfo.Contains("ACPI\\VEN_ETD&DEV_0465")
                                || devicingInfo.Contains("ACPI\\VEN_FTE&DEV_1000"))
                            {
                                int devicestatus = 0, probnum = 0;
                                // A matched device whose status cannot be read is not present
                                // and is skipped. The present one is cycled with a 1 s gap.
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    i++;
                                    continue;
                                }
                                hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                System.Threading.Thread.Sleep(1000);
                                hr = CM_Enable_DevNode(devdata.devInst, 0x00000000);

                                return;
                            }
                        }
                    }
                    i++;
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }

        /// <summary>
        /// OnOff 1 enables the first matching USB device whose status can be read. OnOff 0 disables
        /// it three times, 100 ms apart. Any other value finds the device and changes nothing.
        /// </summary>
        public static void V150PNxSetCCD(int OnOff)
        {
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ;)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    if (devdata.classGuid == USB)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            if (devicingInfo.Contains("USB\\VID_04F2&PID_B729"))
                            {
                                int devicestatus = 0, probnum = 0;
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    i++;
                                    continue;
                                }
                                // A value of 1 needs only one enable call, while 0 sends three
                                // disable calls with the no-UI flag.
                                if (OnOff == 1)
                                {
                                    hr = CM_Enable_DevNode(devdata.devInst, 0x00000000);
                                }
                                else if (OnOff == 0)
                                {//CM_DISABLE_UI_NOT_OK
                                    hr = CM_Disable_DevNode(devdata.devInst, 0x00000008);
                                    System.Threading.Thread.Sleep(100);
                                    hr = CM_Disable_DevNode(devdata.devInst, 0x00000008);
                                    System.Threading.Thread.Sleep(100);
                                    hr = CM_Disable_DevNode(devdata.devInst, 0x00000008);
                                }
                                return;
                            }
                        }
                    }
                    // The index advances here and before each continue, so this must stay the
                    // last statement of the loop body.
                    i++;
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }

        /// <summary>
        /// Follows the same flow as V150PNxSetCCD, applied to the first SoftwareDevices-class
        /// device whose IDs contain this ACPI pattern. 1 enables it, 0 disables it three times 100
        /// ms apart with the no-UI flag, and any other value changes nothing. The index advances at
        /// the loop bottom and before the continue.
        /// </summary>
        public static void V150PNxSetNPCF(int OnOff)
        {
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ;)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    if (devdata.classGuid == SoftwareDevices)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            if (devicingInfo.Contains("ACPI\\VEN_NVDA&DEV_0820"))
                            {
                                int devicestatus = 0, probnum = 0;
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    i++;
                                    continue;
                                }
                                if (OnOff == 1)
                                {
                                    hr = CM_Enable_DevNode(devdata.devInst, 0x00000000);
                                }
                                else if (OnOff == 0)
                                {//CM_DISABLE_UI_NOT_OK
                                    hr = CM_Disable_DevNode(devdata.devInst, 0x00000008);
                                    System.Threading.Thread.Sleep(100);
                                    hr = CM_Disable_DevNode(devdata.devInst, 0x00000008);
                                    System.Threading.Thread.Sleep(100);
                                    hr = CM_Disable_DevNode(devdata.devInst, 0x00000008);
                                }
                                return;
                            }
                        }
                    }
                    i++;
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }

        /// <summary>
        /// Opens the display class key under CurrentControlSet for writing and sets
        /// LFP_NitRanges_FFFF to DWORD 1 on each subkey whose name parses as an integer. "0000" and
        /// "0001" parse, to 0 and 1, while names such as "Properties" fail the parse and are
        /// skipped.
        /// </summary>
        public static void NP60HPHL_RemoveHDRLimit()
        {
            string display_key_parent = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

            RegistryKey reg_display_key_parent = Registry.LocalMachine.OpenSubKey(display_key_parent, true);
            string[] display_key_sub_list = reg_display_key_parent.GetSubKeyNames();
            foreach (string display_key_sub in display_key_sub_list)
            {
                int keynumber = 0;
                // keynumber is only the parse output. The test exists to select adapter instance
                // keys by their digit-only names.
                if (int.TryParse(display_key_sub, out keynumber))
                {
                    RegistryKey reg_display_key_sub = reg_display_key_parent.OpenSubKey(display_key_sub, true);
                    reg_display_key_sub.SetValue("LFP_NitRanges_FFFF", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    reg_display_key_sub.Close();
                }
            }
            reg_display_key_parent.Close();
        }
        /// <summary>
        /// Walks the keys the same way as NP60HPHL_RemoveHDRLimit, but under ControlSet001 and
        /// writing a different value. The first half of
        /// NP60PNPHL_FixS3ResumeScreenFlickerAndDisableEnableIntelVGA writes the same value.
        /// </summary>
        public static void NP60PNPHL_FixS3ResumeScreenFlicker()
        {
            string display_key_parent = @"SYSTEM\ControlSet001\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

            RegistryKey reg_display_key_parent = Registry.LocalMachine.OpenSubKey(display_key_parent, true);
            string[] display_key_sub_list = reg_display_key_parent.GetSubKeyNames();
            foreach (string display_key_sub in display_key_sub_list)
            {
                int keynumber = 0;
                if (int.TryParse(display_key_sub, out keynumber))
                {
                    RegistryKey reg_display_key_sub = reg_display_key_parent.OpenSubKey(display_key_sub, true);
                    reg_display_key_sub.SetValue("ParadeMuxEdpLinkRateDataReloadTrigger", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    reg_display_key_sub.Close();
                }
            }
            reg_display_key_parent.Close();
        }

        /// <summary>
        /// Every Media-class device whose lowered hardware IDs contain both substrings is handled,
        /// because the loop does not return after a match. true enables the device once, and false
        /// disables it three times 100 ms apart.
        /// </summary>
        public static void RealtekAudioDisableEnable(bool bIsEnable)
        {
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ; i++)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    if (devdata.classGuid == Media)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            // Both substrings are tested in lower case, so they may come from
                            // different IDs in the list, and letter case does not matter.
                            if ((devicingInfo.ToLower().Contains("ven_10ec")) && (devicingInfo.ToLower().Contains("dev_0256")))
                            {
                                int devicestatus = 0, probnum = 0;
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    continue;
                                }
                                if (bIsEnable == true)
                                {
                                    //Enable Realtek audio
                                    hr = CM_Enable_DevNode(devdata.devInst, 0x00000000);
                                }
                                else
                                {
                                    //Disable Realtek audio
                                    hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(100);
                                    hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(100);
                                    hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }

        /// <summary>
        /// First writes the display registry value on every numbered adapter key under
        /// ControlSet001. Then it finds the first Display-class device matching the pattern whose
        /// status can be read, disables it three times back to back, waits 1 s and enables it.
        /// </summary>
        public static void NP60PNPHL_FixS3ResumeScreenFlickerAndDisableEnableIntelVGA()
        {

            string display_key_parent = @"SYSTEM\ControlSet001\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            RegistryKey reg_display_key_parent = Registry.LocalMachine.OpenSubKey(display_key_parent, true);
            string[] display_key_sub_list = reg_display_key_parent.GetSubKeyNames();
            foreach (string display_key_sub in display_key_sub_list)
            {
                int keynumber = 0;
                if (int.TryParse(display_key_sub, out keynumber))
                {
                    RegistryKey reg_display_key_sub = reg_display_key_parent.OpenSubKey(display_key_sub, true);
                    reg_display_key_sub.SetValue("ParadeMuxEdpLinkRateDataReloadTrigger", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    reg_display_key_sub.Close();
                }
            }
            reg_display_key_parent.Close();

            // The device scan starts only after the parent key is closed. A registry exception
            // above has no catch here, so it skips the scan.
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ; i++)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    if (devdata.classGuid == Display)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            if (devicingInfo.Contains("PCI\\VEN_8086&DEV_46A6"))
                            {
                                int devicestatus = 0, probnum = 0;
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    continue;
                                }
                                // Unlike the other cycles, the three disable calls here come with
                                // no sleep between them.
                                hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                System.Threading.Thread.Sleep(1000);
                                hr = CM_Enable_DevNode(devdata.devInst, 0x00000000);
                                return;
                            }
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }
        /// <summary>
        /// Sends DCHU.SetWMIPackageEx method 4 with a 256-byte input buffer. The first two bytes
        /// are set, and the other 254 stay zero.
        /// </summary>
        private static void FixNH5xJNx_Unlock_C2()
        {
            //WMIID_0001, Method ID = 4, Sub-Command 26 Offset= 1
            byte[] inData = new byte[256];
            byte[] outData = new byte[256];
            inData[0] = 26;
            inData[1] = 1;
            DCHU.SetWMIPackageEx(4, inData, ref outData);
        }
        /// <summary>
        /// Scans UCM-class devices for the ACPI pattern. The first match whose status can be read
        /// is cycled only if it reports DN_HAS_PROBLEM: three disables 100 ms apart, then an enable
        /// after 2 s. That match ends the method either way.
        /// </summary>
        private static void FixPDxxPNx_USCI_DisableEnable()
        {
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ; i++)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    if (devdata.classGuid == UCM)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            if (devicingInfo.Contains("ACPI\\VEN_USB&DEV_C000"))
                            {
                                int devicestatus = 0, probnum = 0;
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    continue;
                                }

                                // A healthy device is left alone, but the return below still ends
                                // the scan.
                                if ((devicestatus & DN_HAS_PROBLEM) != 0)
                                {
                                    hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(100);
                                    hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(100);
                                    hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(2000);
                                    hr = CM_Enable_DevNode(devdata.devInst, 0x00000000);
                                }
                                return;
                            }
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }

        /// <summary>
        /// Scans System- and Software_Component-class devices for either pattern and logs each
        /// match. Each match that reports DN_HAS_PROBLEM is cycled on its own new thread. The loop
        /// does not return after a match, so several devices can be cycled at once.
        /// </summary>
        private static void FixPDxxPNx_DTT_ISST_DisableEnable()
        {
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ; i++)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    // Two classes are tested, because the two patterns may appear under either
                    // one.
                    if (devdata.classGuid == SystemGuid || devdata.classGuid == Software_Component)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            if (devicingInfo.Contains("DD8E82AE-334B-49A2-AEAE-AEB0FD5C40DD") || //for DTT
                                devicingInfo.Contains("SWC\\VID8086_DTT_1.0"))
                            {
                                DebugLog("CC30workaround, Found, devicepath=" + devicingInfo);

                                int devicestatus = 0, probnum = 0;
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    continue;
                                }
                                if ((devicestatus & DN_HAS_PROBLEM) != 0)
                                {
                                    // devInst is boxed as a uint, which DeviceDisableEnable
                                    // unboxes. New threads are foreground threads, so the process
                                    // does not exit until each cycle finishes, even after Main
                                    // returns.
                                    Thread mThread = new Thread(new ParameterizedThreadStart(DeviceDisableEnable));
                                    mThread.Start(devdata.devInst);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }

        /// <summary>
        /// Held across the device scan in Check_TBT3_Device_DisableEnable. It is released in the
        /// finally, whether or not the scan throws.
        /// </summary>
        private static System.Threading.Mutex mutexTbt3 = new System.Threading.Mutex();
        /// <summary>
        /// Same scan as the DTT one, but over USB-class devices with a USB4 pattern. Each matching
        /// problem device gets its own DeviceDisableEnable thread.
        /// </summary>
        private static void Check_TBT3_Device_DisableEnable()
        {
            // The mutex is taken before the try, and the finally releases it. It covers only the
            // scan, not the threads the scan starts, and being unnamed it serializes callers
            // within this process only.
            mutexTbt3.WaitOne();
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ; i++)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    if (devdata.classGuid == USB)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            if (devicingInfo.Contains("USB4\\VID_8086&PID_15EF"))
                            {
                                int devicestatus = 0, probnum = 0;
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    continue;
                                }
                                if ((devicestatus & DN_HAS_PROBLEM) != 0)
                                {
                                    // The thread outlives this method and the mutex. A second call
                                    // can therefore start another cycle on the same devnode while
                                    // the first is still sleeping.
                                    Thread mThread = new Thread(new ParameterizedThreadStart(DeviceDisableEnable));
                                    mThread.Start(devdata.devInst);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
                mutexTbt3.ReleaseMutex();
            }
        }

        /// <summary>
        /// Scans Bluetooth-class devices for one USB pattern. The first match whose status can be
        /// read is disabled three times 100 ms apart and then enabled after 2 s.
        /// </summary>
        private static void AX200BT_Device_DisableEnable()
        {
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");

                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ; i++)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    if (devdata.classGuid == Bluetooth)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            if (devicingInfo.Contains("USB\\VID_8087&PID_0029"))
                            {
                                // MessageBox.Show blocks until the box is dismissed. The status
                                // check and the cycle wait for that.
                                MessageBox.Show("Found, devicepath=" + devicingInfo);

                                int devicestatus = 0, probnum = 0;
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    continue;
                                }
                                hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                System.Threading.Thread.Sleep(100);
                                hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                System.Threading.Thread.Sleep(100);
                                hr = CM_Disable_DevNode(devdata.devInst, 0x00000000);
                                System.Threading.Thread.Sleep(2000);
                                hr = CM_Enable_DevNode(devdata.devInst, 0x00000000);

                                return;
                            }
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }

        /// <summary>
        /// Thread entry for the DTT and TBT3 scans. It disables the devnode three times 100 ms
        /// apart, waits 2 s and enables it, logging before and after. The whole cycle takes about
        /// 2.2 s of sleeps.
        /// </summary>
        private static void DeviceDisableEnable(Object obj)
        {
            // obj must be a boxed uint. Unboxing any other type throws InvalidCastException on
            // this worker thread.
            uint devInst = (uint)obj;
            DebugLog("CC30workaround, DeviceDisableEnable, devInst=" + devInst.ToString());
            int hr = CM_Disable_DevNode(devInst, 0x00000000);
            System.Threading.Thread.Sleep(100);
            hr = CM_Disable_DevNode(devInst, 0x00000000);
            System.Threading.Thread.Sleep(100);
            hr = CM_Disable_DevNode(devInst, 0x00000000);
            System.Threading.Thread.Sleep(2000);
            hr = CM_Enable_DevNode(devInst, 0x00000000);
            DebugLog("CC30workaround, DeviceDisableEnable, devInst=" + devInst.ToString() + " done.");
        }
        /// <summary>
        /// Walks the PCI enum keys under ControlSet001. For each one whose lowered name contains
        /// both substrings, it writes IdleInWorkingState as a DWORD on a fixed instance name below
        /// it. Exceptions are caught and logged.
        /// </summary>
        static void CheckRealtekLanPowerSaving(int value)
        {
            string lanKey = @"SYSTEM\ControlSet001\Enum\PCI";

            RegistryKey pRegKey = Registry.LocalMachine;
            pRegKey = pRegKey.OpenSubKey(lanKey, true);
            string[] subKeyList = pRegKey.GetSubKeyNames();
            String lanWdfKey = "";

            try
            {
                foreach (string subKey in subKeyList)
                {
                    // Both substrings are tested in lower case against the key name only, so
                    // letter case in the name does not matter.
                    if (subKey.ToLower().Contains("ven_10ec") && subKey.ToLower().Contains("dev_8168"))
                    {
                        // Every matching key gets the same fixed instance name appended.
                        // Registry.SetValue creates any missing keys on that path before writing,
                        // so a matching device whose instance has another name gains a new subkey
                        // tree there.
                        lanWdfKey = @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Enum\PCI\" + subKey + "\\01000000684CE00000\\Device Parameters\\WDF";
                        DebugLog("CC30workaround, CheckRealtekLanPowerSaving, lanKey=" + lanWdfKey);
                        
                        // 0 turns idle off and 1 turns it on.
                        Registry.SetValue(lanWdfKey, "IdleInWorkingState", value, Microsoft.Win32.RegistryValueKind.DWord);
                        DebugLog("CC30workaround, CheckRealtekLanPowerSaving, IdleInWorkingState=" + value.ToString());
                    }
                }
                // An exception inside the loop skips the keys that come after it, and the catch
                // below logs it.
                pRegKey.Close();
            }
            catch (Exception e)
            {
                DebugLog("CC30workaround, CheckRealtekLanPowerSaving, exp="+ e);
            }
        }

        /// <summary>
        /// Thread entry for enabling. It makes the firmware call with sub-command 34 and value 1
        /// first, waits 100 ms, enables the devnode, waits another 100 ms and then runs
        /// SetDeviceRemovable. The order is the reverse of NVPCF_Disable.
        /// </summary>
        private static void NVPCF_Enable(object obj)
        {
            byte[] inData = new byte[256];
            byte[] outData = new byte[256];
            inData[0] = 34;
            inData[1] = 1;
            DCHU.SetWMIPackageEx(4, inData, ref outData);
            DebugLog("CC30workaround, Set WMI 4, Sub-Command 34, Offset= 1");
            System.Threading.Thread.Sleep(100);
            uint devInst = (uint)obj;
            // The devnode is enabled only after the firmware call and its 100 ms pause have
            // passed.
            int hr = CM_Enable_DevNode(devInst, 0x00000000);
            System.Threading.Thread.Sleep(100);//wait node enable, than we do CC7 workaroubd
            SetDeviceRemovable();
            DebugLog("CC30workaround, NVPCF ON");
        }

        /// <summary>
        /// Thread entry for disabling. It disables the devnode three times 100 ms apart, logs,
        /// waits 100 ms and then makes the firmware call with sub-command 34 and value 0.
        /// </summary>
        private static void NVPCF_Disable(object obj)
        {
            uint devInst = (uint)obj;
            // obj is unboxed to uint here as well, so it must carry a boxed uint.
            int hr = CM_Disable_DevNode(devInst, 0x00000000);
            System.Threading.Thread.Sleep(100);
            hr = CM_Disable_DevNode(devInst, 0x00000000);
            System.Threading.Thread.Sleep(100);
            hr = CM_Disable_DevNode(devInst, 0x00000000);
            DebugLog("CC30workaround, NVPCF OFF");
            System.Threading.Thread.Sleep(100);
            byte[] inData = new byte[256];
            byte[] outData = new byte[256];
            inData[0] = 34;
            // Byte 1 carries the on or off value: 0 here and 1 in NVPCF_Enable, with byte 0
            // holding the same sub-command in both.
            inData[1] = 0;
            DCHU.SetWMIPackageEx(4, inData, ref outData);
            DebugLog("CC30workaround, Set WMI 4, Sub-Command 34, Offset= 0");
        }

        /// <summary>
        /// Scans SoftwareDevices-class devices for the ACPI pattern and starts one NVPCF_Enable or
        /// NVPCF_Disable thread for each match whose status can be read. The loop does not return,
        /// so every match gets its own thread, and the process stays alive until those threads end.
        /// </summary>
        private static void NVPCF_DisableEnable(bool bIsEnable)
        {
            Guid guidSearch = Guid.Empty;
            IntPtr hDev = IntPtr.Zero;
            try
            {
                // 使用SetupDiGetClassDevs获取指定类型或所有类型的设备信息集
                hDev = SetupDiGetClassDevsW(ref guidSearch, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");
                string devicingInfo;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                for (; ; i++)
                {
                    // 使用SetupDiEnumDeviceInfo获取设备信息集中的设备列表
                    SetupDiEnumDeviceInfo(hDev, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    devicingInfo = "";
                    if (devdata.classGuid == SoftwareDevices)
                    {
                        devicingInfo = GetStringPropertyForDevice(hDev, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (devicingInfo != null)
                        {
                            // This pattern is the one both NVPCF thread routines act on, and a
                            // device matching it in another class is not examined.
                            if (devicingInfo.Contains("ACPI\\NVDA0820"))
                            {
                                int devicestatus = 0, probnum = 0;
                                int hr = CM_Get_DevNode_Status(ref devicestatus, ref probnum, devdata.devInst, CM_LOCATE_DEVNODE_NORMAL);
                                if (hr != CR_SUCCESS)
                                {
                                    continue;
                                }
                                // The scan only picks which thread routine to start. The devnode
                                // change and the firmware call happen on that thread after this
                                // method may already have returned.
                                if (bIsEnable == true)
                                {                                
                                    Thread mThread = new Thread(new ParameterizedThreadStart(NVPCF_Enable));
                                    mThread.Start(devdata.devInst);
                                }
                                else
                                {
                                    Thread mThread = new Thread(new ParameterizedThreadStart(NVPCF_Disable));
                                    mThread.Start(devdata.devInst);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            finally
            {
                if (hDev != IntPtr.Zero) SetupDiDestroyDeviceInfoList(hDev);
            }
        }

        /// <summary>
        /// Sets Capabilities to DWORD 0 on every instance key under each PCI enum key whose lowered
        /// name contains both substrings. "dnvr" calls it directly, and NVPCF_Enable calls it after
        /// enabling.
        /// </summary>
        private static void SetDeviceRemovable()
        {
            try
            {
                // CreateSubKey opens the existing key with write access, or creates it if it is
                // missing.
                RegistryKey enumkey = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI");
                String[] strEnum = enumkey.GetSubKeyNames();
                foreach (string strTmpEnum in strEnum)
                {
                    // The "1558" test is a plain substring test over the whole key name, not over
                    // one field of it.
                    if (strTmpEnum.ToLower().Contains("ven_10de") && strTmpEnum.ToLower().Contains("1558"))
                    {
                        RegistrySecurity rs = new RegistrySecurity();

                        RegistryKey key0 = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI\" + strTmpEnum);
                        String[] strKey0 = key0.GetSubKeyNames();
                        foreach (string strTmp0 in strKey0)
                        {
                            
                            // The empty RegistrySecurity applies only if the key is created here.
                            // Existing instance keys are opened with their own security.
                            RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI\" + strTmpEnum + "\\" + strTmp0, RegistryKeyPermissionCheck.ReadWriteSubTree, rs);
                            // 0x00 is stored as DWORD 0, replacing whatever Capabilities held
                            // before.
                            rk.SetValue("Capabilities", 0x00, Microsoft.Win32.RegistryValueKind.DWord);
                            rk.Close();
                        }
                        key0.Close();
                    }
                }
                enumkey.Close();
            }
            catch (Exception e)
            {
                // Only the exception message is logged. The first failure ends the walk, so the
                // keys after it are not written.
                DebugLog("CC30workaround, Set Device Removable Error, exp=" + e.Message);
            }
        }
    }
}
