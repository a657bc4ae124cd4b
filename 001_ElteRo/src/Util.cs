using System;
using System.Linq;
using System.Security.Cryptography;

namespace ElteRo
{
	static class Util
	{
		/// <summary>
		/// Splits a full filename into root name and extension. Note that the
		/// last dot in the filename is assumed to be the separator before the
		/// extension. For example "archive.dwg" is split into "archive" and
		/// ".dwg", whereas "something.else" is split into "something" and ".else".
		/// </summary>
		/// <param name="fileName">Filename to be split</param>
		/// <param name="root">Receives the filename without extension</param>
		/// <param name="ext">Receives the extension</param>
		public static void SplitFileName(string fileName, out string root, out string ext)
		{
			// Only the last dot counts, so "a.b.png" gives "a.b" and ".png".
			var dotIndex = fileName.LastIndexOf('.');
			if (dotIndex == -1)
			{
				root = fileName;
				ext = "";
			}
			else
			{
				root = fileName.Substring(0, dotIndex);
				ext = fileName.Substring(dotIndex);
			}
		}

		/// <summary>
		/// Returns filename extension, or an empty string if there is no extension
		/// </summary>
		public static string GetFileExtension(string fileName)
		{
			SplitFileName(fileName, out var _, out var ext);
			return ext;
		}

		/// <summary>
		/// Returns the root filename, i.e. the filename without extension
		/// </summary>
		public static string GetFileRoot(string fileName)
		{
			SplitFileName(fileName, out var root, out var _);
			return root;
		}

		/// <summary>
		/// Standard sRGB encoding for one channel in the range 0 to 1; e.g. 0.5 gives about 0.735.
		/// </summary>
		internal static float ConvertLinearToSRgb(float l)
		{
			// The linear segment near zero avoids the infinite slope of the power curve.
			if (l <= 0.0031308f)
				return 12.92f * l;
			return 1.055f * (float)Math.Pow(l, 1/2.4) - 0.055f;
		}

		internal static float[] ConvertLinearToSRgb(float[] pixel)
		{
			return pixel.Select(v => ConvertLinearToSRgb(v)).ToArray();
		}

		internal static int[] ConvertLinearToSRgbInt(float[] pixel)
		{
			// Scales encoded values to 0 to 255; linear 0.5 becomes about 188.
			return pixel.Select(v => (int)Math.Round(255 * ConvertLinearToSRgb(v))).ToArray();
		}

		internal static float ConvertSRgbToLinear(float c)
		{
			if (c <= 0.04045)
				return (float)(c / 12.92);
			else
				return (float)Math.Pow((c + 0.055)/1.055, 2.4);
		}

		internal static float[] ConvertSRgbToLinear(float[] pixel)
		{
			return pixel.Select(v => ConvertSRgbToLinear(v)).ToArray();
		}

		/// <summary>
		/// Inputs are 0 to 255 channel values, normalised to 0 to 1 before decoding.
		/// </summary>
		internal static float[] ConvertSRgbIntToLinear(int r, int g, int b)
		{
			return new float[] { 
				ConvertSRgbToLinear((float)r / 255), 
				ConvertSRgbToLinear((float)g / 255), 
				ConvertSRgbToLinear((float)b / 255) 
			};
		}

		internal static float RadToDeg(float rad)
		{
			return (float)(rad / Math.PI * 180);
		}

		internal static double Clamp(double x, double a, double b)
		{
			return Math.Max(a, Math.Min(x, b));
		}

		internal static float[] LightTemperatureToColor(float temperature)
		{
			// Temperature is in kelvin scaled down by 10000, so 0.66 below means 6600 K.
			double kelvin = temperature / 10000d;

			// Curve for a channel that rises with temperature, clamped to 0 to 1.
			double asc(double a, double b, double c, double d, double e)
			{
				double temp = kelvin + e;
				return Clamp(a + b * Math.Pow(temp, 3) * Math.Exp(c * temp) + d * Math.Log(kelvin), 0, 1);
			}

			// Curve for a channel that falls with temperature, clamped to 0 to 1.
			double desc(double a, double b, double c, double d, double e)
			{
				double temp = kelvin + e;
				return Clamp(a + b * Math.Pow(temp, c) + d * Math.Log(kelvin), 0, 1);
			}

			// Red is full below 6600 K, green is zero below 1000 K, blue is zero below 2000 K and
			// full from 6600 K; e.g. 6500 K gives red 1.
			return new float[] {
				(float)(kelvin < 0.66 ? 1 :  desc(
						+0.32068362618584273,
						+0.19668730877673762,
						-1.5139012907556737,
						-0.013883432789258415,
						-0.21298613432655075)),
				(float)(kelvin < 0.1  ? 0 :
						kelvin < 0.66 ?  asc( 
						+1.226916242502167,
						-1.3109482654223614,
						-5.089297600846147,
						+0.6453936305542096,
						-0.44267061967913873) : desc( 
						+0.4860175851734596,
						+0.18021397195192860,
						-1.397716496795082,
						-0.008036988992338440,
						-0.14573069517701578)),
				(float)(kelvin < 0.2  ? 0 :	
						kelvin < 0.66 ?  asc(
						+1.677499032830161,
						-0.02313594016938082,
						-4.221279555918655,
						 1.6550275798913296,
						-1.1367244820333684) : 1)
			};
		}

		public static byte[] RandomBytes(int bytes)
		{
			using (RandomNumberGenerator random = RandomNumberGenerator.Create())
			{
				byte[] result = new byte[bytes];
				random.GetBytes(result);
				return result;
			}
		}

		public static string Base64UrlEncode(byte[] bytes)
		{
			// URL-safe Base64: padding dropped, '+' becomes '-', '/' becomes '_'.
			return Convert.ToBase64String(bytes)
				.Split('=')[0]
				.Replace('+', '-')
				.Replace('/', '_');
		}

		public static string RgbToString(float[] rgb)
		{
			if(rgb.Length == 3)
				return $"RGB ({rgb[0]} {rgb[1]} {rgb[2]})";
			else return "";
		}
	}
}
