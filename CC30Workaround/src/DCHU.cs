using System;
using System.Runtime.InteropServices;

namespace CC30Workaround
{
    /// <summary>
    /// Runs methods of the BIOS's WMI block through the WMI functions of advapi32.
    /// </summary>
    static class DCHU
    {
        /// <summary>
        /// Must be the GUID of the BIOS's WMI method block (WMIID_0001) that takes the method 4
        /// sub-commands. These files do not hold it, so it stays empty until it is filled in.
        /// </summary>
        static Guid WmiBlockGuid = Guid.Empty;
        /// <summary>
        /// Must be the instance name of that block, as WMI lists it for the BIOS's ACPI device.
        /// These files do not hold it either.
        /// </summary>
        static string WmiInstanceName = "";

        /// <summary>
        /// WMIGUID_EXECUTE: the access WmiOpenBlock needs before a method can be executed.
        /// </summary>
        const UInt32 WMIGUID_EXECUTE = 0x0010;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern UInt32 WmiOpenBlock(ref Guid DataBlockGuid, UInt32 DesiredAccess, out IntPtr DataBlockHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern UInt32 WmiExecuteMethodW(IntPtr MethodDataBlockHandle, string MethodInstanceName, UInt32 MethodId,
            UInt32 InputValueBufferSize, byte[] InputValueBuffer, ref UInt32 OutputBufferSize, [Out] byte[] OutputBuffer);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern UInt32 WmiCloseBlock(IntPtr DataBlockHandle);

        /// <summary>
        /// Runs method methodId with inData as the input buffer and outData as the output buffer.
        /// Returns the status the API gives, 0 on success.
        /// </summary>
        public static UInt32 SetWMIPackageEx(UInt32 methodId, byte[] inData, ref byte[] outData)
        {
            IntPtr handle;
            UInt32 status = WmiOpenBlock(ref WmiBlockGuid, WMIGUID_EXECUTE, out handle);
            if (status != 0)
            {
                return status;
            }
            UInt32 outSize = (UInt32)outData.Length;
            status = WmiExecuteMethodW(handle, WmiInstanceName, methodId, (UInt32)inData.Length, inData, ref outSize, outData);
            WmiCloseBlock(handle);
            return status;
        }
    }
}
