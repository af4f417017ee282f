/*
 * Declares kernel32 entry points to ask whether out-of-box setup has finished and to register a
 * callback for when it completes; the constructor does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace FnKey
{
    public class OobeChecker //檢查是否是快速開始
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern int GetLastError();

        [DllImport("Kernel32.dll", SetLastError = true)]
        internal static extern bool OOBEComplete(out bool OOBEComplete);

        [DllImport("Kernel32.dll", SetLastError = true)]
        internal static extern bool RegisterWaitUntilOOBECompleted(OOBE_COMPLETED_CALLBACK OOBECompletedCallback, IntPtr CallbackContext, out IntPtr WaitHandle);

        /// <summary>
        /// The callback receives the context pointer given at registration.
        /// </summary>
        internal delegate void OOBE_COMPLETED_CALLBACK(IntPtr CallbackContext);

        public OobeChecker()
        {

        }
    }
}
