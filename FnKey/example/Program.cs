/*
 * Command-line example that picks one FnKey call by its first argument and prints what it returns:
 * a blue-light ramp range, three per-channel gamma exponents, a reset, or the DTT driver check.
 */
using System;
using System.Globalization;
using FnKey;
using FnKey.Device;

namespace FnKeyExample
{
    /// <summary>
    /// One short example of the FnKey library. The first argument picks the call, and the result
    /// that the call returns is printed.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // With no arguments the keyword is empty, matches none of the calls and reaches the
            // usage line.
            string call = args.Length != 0 ? args[0] : "";
            if (call == "bluelight")
            {
                Console.WriteLine(BlueLightFilter.SetBlueLightRamp(ParseDouble(args[1])));
            }
            else if (call == "gamma")
            {
                Console.WriteLine(BlueLightFilter.SetDeviceGammaRamp(ParseDouble(args[1]), ParseDouble(args[2]), ParseDouble(args[3])));
            }
            else if (call == "reset")
            {
                BlueLightFilter.ResetDeviceGammaRamp();
                Console.WriteLine("reset");
            }
            else if (call == "dtt")
            {
                Console.WriteLine(new CheckDrivers().isInstall_DTT_Driver());
            }
            else
            {
                Console.WriteLine("usage: FnKeyExample.exe bluelight RANGE | gamma R G B | reset | dtt");
            }
        }

        static double ParseDouble(string text)
        {
            // InvariantCulture fixes the dot as decimal separator whatever the machine's locale,
            // so "1.5" reads as one and a half.
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
