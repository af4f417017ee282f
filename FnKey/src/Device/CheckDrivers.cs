/*
 * Detects a "Dynamic Tuning" component by scanning uninstall entries under HKLM and HKCU in the
 * 64-bit registry view, then the signed PnP drivers reported by WMI. The result is cached in
 * isInstallDTT, so once it is true later calls return at once. A false result triggers a full
 * rescan on each call. Scan errors are swallowed and leave the flag unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Management;

namespace FnKey.Device
{
    public class CheckDrivers
    {
        public bool isInstall_DTT_Driver()
        //Dynamic Tuning Driver
        {
            if (!isInstallDTT)
            {
                // The keys list holds both the native and the WOW6432Node uninstall paths, so
                // entries from 32-bit and 64-bit installers are both searched.
                FindInstalls(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), keys, installs);
                FindInstalls(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64), keys, installs);
                FindDrivers();
            }
            return isInstallDTT;
        }

        private void FindInstalls(RegistryKey regKey, List<string> keys, List<string> installed)
        {
            try
            {
                foreach (string keyName in keys)
                {
                    using (RegistryKey key = regKey.OpenSubKey(keyName))
                    {
                        if (key != null)
                        {
                            foreach (String subkeyName in key.GetSubKeyNames())
                            {
                                using (RegistryKey subkey = key.OpenSubKey(subkeyName))
                                {
                                    // A per-subkey try lets one unreadable entry be skipped
                                    // without ending the scan, while the outer catch ends the scan
                                    // of the whole hive.
                                    try
                                    {
                                        // The DisplayName match is a case-sensitive substring
                                        // test.
                                        if (subkey.GetValue("DisplayName") != null)
                                            if (subkey.GetValue("DisplayName").ToString().Contains("Dynamic Tuning"))  //It contains
                                            {
                                                isInstallDTT = true;
                                                // This break leaves only the subkey loop, so the
                                                // remaining uninstall paths are still opened.
                                                break;
                                            }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return;
        }

        private void FindDrivers()
        {
            try
            {
                // Enumerates every signed PnP driver and tests its Description for the same
                // substring.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPSignedDriver"))
                using (ManagementObjectCollection drivers = searcher.Get())
                {
                    foreach (ManagementObject service in drivers)
                    {
                        string DriverName = (string)service["Description"];
                        string classID = (string)service["ClassGuid"];
                        // A driver with no ClassGuid or no Description is skipped.
                        if (classID != null && DriverName != null)
                            if (DriverName.Contains("Dynamic Tuning"))
                            {
                                isInstallDTT = true;
                                break;
                            }
                    }
                }
            }
            catch
            {
                // If the WMI query fails, the flag keeps whatever the registry scan set.
                return;
            }
        }

        List<string> keys = new List<string>() { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
        List<string> installs = new List<string>();
        /// <summary>
        /// The flag is only ever set to true here, never reset.
        /// </summary>
        bool isInstallDTT = false;
    }
}
