/*
 * Collects stateless helpers: splitting file names at the last dot, converting colour channels
 * between linear and sRGB encoding, mapping a colour temperature to RGB, and making random bytes
 * with URL-safe Base64 text.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace ElteRo
{
    internal static class Util
    {
        public static void SplitFileName(string fileName, out string root, out string ext)
        {
            // The last dot wins, so "a.b.png" gives root "a.b" and ext ".png"; ext keeps the dot
            // and is empty when there is no dot.
            var dotPosition = fileName.LastIndexOf('.');
            if (dotPosition == -1)
            {
                root = fileName;
                ext = "";
            }
            else
            {
                root = fileName.Substring(0, dotPosition);
                ext = fileName.Substring(dotPosition);
            }
        }

        public static string GetFileExtension(string fileName)
        {
            string ext, root;
            SplitFileName(fileName, out root, out ext);
            return ext;
        }

        public static string GetFileRoot(string fileName)
        {
            string ext, root;
            SplitFileName(fileName, out root, out ext);
            return root;
        }

        internal static float ConvertLinearToSRgb(float l)
        {
            if (l <= 0.0031308f)
            {
                return l * 12.92f;
            }
            else
            {
                // For 0.5 this is 1.055 * 0.5^(1/2.4) - 0.055 ≈ 0.735; at or below the threshold
                // the straight linear segment is used.
                return 1.055f * (float)Math.Pow(l, 1.0 / 2.4) - 0.055f;
            }
        }

        internal static float[] ConvertLinearToSRgb(float[] pixel)
        {
            return pixel.Select(v => ConvertLinearToSRgb(v)).ToArray();
        }

        internal static int[] ConvertLinearToSRgbInt(float[] pixel)
        {
            // Scales to 0..255 and rounds, so 0.5 gives 255 * 0.735 ≈ 187.5, rounded to 188;
            // inputs outside 0..1 are not clamped.
            return pixel.Select(v => (int) Math.Round(255 * ConvertLinearToSRgb(v))).ToArray();
        }

        internal static float ConvertSRgbToLinear(float c)
        {
            // 0.04045 is the encoded value of the linear threshold above (0.0031308 * 12.92), so
            // the two functions invert each other piecewise.
            if (c <= 0.04045)
            {
                return (float)(c / 12.92);
            }
            else
            {
                return (float)Math.Pow((c + 0.055) / 1.055, 2.4);
            }
        }

        internal static float[] ConvertSRgbToLinear(float[] pixel)
        {
            return pixel.Select(v => ConvertSRgbToLinear(v)).ToArray();
        }

        internal static float[] ConvertSRgbIntToLinear(int r, int g, int b)
        {
            // Each byte is mapped to 0..1 first; for example 128 becomes 0.502 and then about
            // 0.216 linear.
            return new float[]{ ConvertSRgbToLinear(r / 255.0f),
                                ConvertSRgbToLinear(g / 255.0f),
                                ConvertSRgbToLinear(b / 255.0f)};
        }

        internal static float RadToDeg(float rad)
        {
            return (float)(rad / Math.PI * 180.0);
        }

        internal static double Clamp(double x, double a, double b)
        {
            return Math.Max(a, Math.Min(x, b));
        }

        internal static float[] LightTemperatureToColor(float temperature)
        {
            // k is the temperature in units of 10000 K, so the 0.66, 0.1 and 0.2 cut points below
            // fall at 6600 K, 1000 K and 2000 K.
            double k = temperature / 10000.0;

            // Both local curves read k from the enclosing method, add a logarithm term and clamp
            // to 0..1; asc multiplies a cubic by an exponential, while desc uses a power.
            double asc(double a, double b, double c, double d, double e)
            {
                double l = k + e;
                return Clamp(a + b * Math.Pow(l, 3) * Math.Exp(c * l) + d * Math.Log(k), 0.0, 1.0);
            }

            double desc(double a, double b, double c, double d, double e)
            {
                double n = k + e;
                return Clamp(a + b * Math.Pow(n, c) + d * Math.Log(k), 0.0, 1.0);
            }

            // Red stays 1 below 6600 K, green is 0 below 1000 K, and blue is 0 below 2000 K and 1
            // from 6600 K up; the other ranges follow the fitted curves.
            var r = k < 0.66 ? 1.0 : desc(3.20683626185842730e-01, 1.96687308776737620e-01, -1.51390129075567370e+00, -1.38834327892584150e-02, -2.12986134326550750e-01);
            var g = k < 0.1 ? 0.0 : k < 0.66 ? asc(1.22691624250216700e+00, -1.31094826542236140e+00, -5.08929760084614700e+00, 6.45393630554209600e-01, -4.42670619679138730e-01) : desc(4.86017585173459600e-01, 1.80213971951928600e-01, -1.39771649679508200e+00, -8.03698899233844000e-03, -1.45730695177015780e-01);
            var b = k < 0.2 ? 0.0 : k < 0.66 ? asc(1.67749903283016100e+00, -2.31359401693808200e-02, -4.22127955591865500e+00, 1.65502757989132960e+00, -1.13672448203336840e+00) : 1.0;

            return new float[] { (float)r, (float)g, (float)b };
        }

        // Returns the given amount of cryptographically random bytes
        public static byte[] RandomBytes(int bytes)
        {
            using (var rand = RandomNumberGenerator.Create())
            {
                var b = new byte[bytes];
                rand.GetBytes(b);
                return b;
            }
        }

        public static string Base64UrlEncode(byte[] bytes)
        {
            // For bytes 0xFB 0xFF the standard text "+/8=" becomes "-_8".
            return Convert.ToBase64String(bytes)
                        .Split('=')[0]  // Remove any trailing '='s
                        .Replace('+', '-') // 62nd char of encoding
                        .Replace('/', '_'); // 63rd char of encoding
        }

        public static string RgbToString(float[] rgb)
        {
            // Any length other than three yields an empty string instead of an exception.
            if (rgb.Length != 3) {
                return "";
            }

            return String.Format("RGB ({0} {1} {2})", rgb[0], rgb[1], rgb[2]);
        }
    }
}
