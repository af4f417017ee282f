/*
 * Tints the whole screen by writing a gamma ramp to the screen's device context through gdi32.
 * Each public method allocates three 256-entry channel tables, gets the screen DC with a null
 * window handle, reads the current ramp into the tables, overwrites every entry, writes the ramp
 * back and releases the DC. SetBlueLightRamp scales only blue down linearly, ResetDeviceGammaRamp
 * writes the same linear ramp to all channels, and the three-argument overload applies a separate
 * power curve to each channel.
 */
using System;
using System.Runtime.InteropServices;

namespace FnKey
{
    public static class BlueLightFilter
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [StructLayout(LayoutKind.Sequential)]
        public struct RAMP
        {
            /// <summary>
            /// Each array is allocated with exactly 256 entries before the struct is passed,
            /// matching SizeConst for by-value marshaling.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public UInt16[] Red;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public UInt16[] Green;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public UInt16[] Blue;

        }

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceGammaRamp(IntPtr hDC, ref RAMP lpRamp);

        [DllImport("gdi32.dll")]
        public static extern int SetDeviceGammaRamp(IntPtr hDC, ref RAMP lpRamp);

        /// <summary>
        /// 更改顯示模式
        /// </summary>
        public static int SetBlueLightRamp(Double range)
        {
            // Accepts only a range from 1 to 2 inclusive; otherwise -1 is returned and the screen
            // is left unchanged.
            if (range > 2 | range < 1) return -1;

            RAMP ramp = new RAMP();
            ramp.Red = new UInt16[256];
            ramp.Green = new UInt16[256];
            ramp.Blue = new UInt16[256];
            IntPtr hDC = GetDC(IntPtr.Zero);
            GetDeviceGammaRamp(hDC, ref ramp);

            for (int i = 0; i < 256; i++)
            {
                // A linear ramp, where entry i maps to 256*i, so i=255 gives 65280.
                ramp.Red[i] = (UInt16)(256 * i);
                ramp.Green[i] = (UInt16)(256 * i);
                // Dividing by range dims blue, e.g. range 2 and i=255 gives 128*255=32640, about
                // half of red; range 1 matches red.
                ramp.Blue[i] = (UInt16)(256 / range * i);
            }
            SetDeviceGammaRamp(hDC, ref ramp);
            ReleaseDC(IntPtr.Zero, hDC);
            return 0;
        }


        public static void ResetDeviceGammaRamp()
        {
            RAMP ramp = new RAMP();
            ramp.Red = new UInt16[256];
            ramp.Green = new UInt16[256];
            ramp.Blue = new UInt16[256];
            IntPtr hDC = GetDC(IntPtr.Zero);
            GetDeviceGammaRamp(hDC, ref ramp);

            for (int i = 0; i < 256; i++)
            {
                ramp.Red[i] = (UInt16)(256 * i);
                ramp.Green[i] = (UInt16)(256 * i);
                ramp.Blue[i] = (UInt16)(256 * i);
            }
            SetDeviceGammaRamp(hDC, ref ramp);
            ReleaseDC(IntPtr.Zero, hDC);
        }

        /// <summary>
        /// 更改顯示模式
        /// </summary>
        /// <param name="red"></param>範圍0.23 ~ 4.45
        /// <param name="green"></param>範圍0.23 ~ 4.45
        /// <param name="blue"></param>範圍0.23 ~ 4.45
        public static int SetDeviceGammaRamp(Double red, Double green, Double blue)
        {
            // Channels are checked in order, and the first out-of-range one returns its own code:
            // -1 red, -2 green, -3 blue.
            if (red > 4.45 || red < 0.23) return -1;
            if (green > 4.45 || green < 0.23) return -2;
            if (blue > 4.45 || blue < 0.23) return -3;

            RAMP ramp = new RAMP();
            ramp.Red = new UInt16[256];
            ramp.Green = new UInt16[256];
            ramp.Blue = new UInt16[256];
            IntPtr hDC = GetDC(IntPtr.Zero);
            GetDeviceGammaRamp(hDC, ref ramp);

            for (int i = 0; i < 256; i++)
            {
                // The exponent shapes the curve and +0.5 rounds before the clamp, e.g. exponent 1
                // at i=255 gives 65535.5, which clamps to 65535, and exponent 2 at i=127 gives
                // 0.25*65535+0.5, which becomes 16384.
                ramp.Red[i] = (UInt16)Math.Min(65535.0, Math.Max(0.0, Math.Pow((i + 1) / 256.0, red) * 65535.0 + 0.5));
                ramp.Green[i] = (UInt16)Math.Min(65535.0, Math.Max(0.0, Math.Pow((i + 1) / 256.0, green) * 65535.0 + 0.5));
                ramp.Blue[i] = (UInt16)Math.Min(65535.0, Math.Max(0.0, Math.Pow((i + 1) / 256.0, blue) * 65535.0 + 0.5));
            }
            SetDeviceGammaRamp(hDC, ref ramp);
            ReleaseDC(IntPtr.Zero, hDC);
            return 0;
        }
    }
}
