using System;
using Autodesk.Revit.DB;

namespace ElteRo
{
	/// <summary>
	/// Representation of affine UV transformation. Used to represent textures
	/// transformation regarding to things like rotation, translation and scaling.
	/// </summary>
	class UvTransform
	{
		/// <summary>
		/// Unit size, zero offset and zero angle give a1 = b2 = 1 and all other terms zero.
		/// </summary>
		public static readonly UvTransform Identity = new UvTransform(1, 1, 0, 0, 0);

		/// <summary>
		/// Row u' = a1*u + a2*v + a3 and row v' = b1*u + b2*v + b3.
		/// </summary>
		readonly double a1;
		readonly double a2;
		readonly double a3;
		readonly double b1;
		readonly double b2;
		readonly double b3;

		public UvTransform(double a1, double a2, double a3, double b1, double b2, double b3)
		{
			this.a1 = a1;
			this.a2 = a2;
			this.a3 = a3;
			this.b1 = b1;
			this.b2 = b2;
			this.b3 = b3;
		}

		/// <summary>
		/// Builds the matrix from real-world size, offset and rotation angle in radians.
		/// </summary>
		public UvTransform(double realWorldSizeU, double realWorldSizeV, double realWorldOffsetU, double realWorldOffsetV, double angleW)
		{
			// Offsets are negated so a texture offset moves the pattern the other way in UV space.
			var offsetU = -realWorldOffsetU;
			var offsetV = -realWorldOffsetV;
			var angle = angleW;
			// Dividing by size maps real-world length to texture repeats; size 2 with no rotation
			// maps u = 4 to 2.
			var sizeU = 1.0 / realWorldSizeU;
			var sizeV = 1.0 / realWorldSizeV;
			a1 = sizeU * Math.Cos(angle);
			a2 = -sizeU * Math.Sin(angle);
			// Negated offsets are rotated, then scaled, so translation happens before rotation and
			// scaling.
			a3 = sizeU * (offsetU * Math.Cos(angle) - offsetV * Math.Sin(angle));
			b1 = sizeV * Math.Sin(angle);
			b2 = sizeV * Math.Cos(angle);
			b3 = sizeV * (offsetU * Math.Sin(angle) + offsetV * Math.Cos(angle));
		}

		/// <summary>
		/// Primary use of the class, applies UV transformation to a given UV
		/// </summary>
		/// <param name="uv">Point to be transformed</param>
		/// <returns>Point transformed by the class transform</returns>
		public UV OfPoint(UV uv)
		{
			return new UV(
				a1 * uv.U + a2 * uv.V + a3,
				b1 * uv.U + b2 * uv.V + b3
			);
		}

		/// <summary>
		/// Compares coefficients exactly, so transforms that differ by rounding are not equal.
		/// </summary>
		public bool Equals(UvTransform t)
		{
			return
				a1 == t.a1 &&
				a2 == t.a2 &&
				a3 == t.a3 &&
				b1 == t.b1 &&
				b2 == t.b2 &&
				b3 == t.b3;
		}
	}
}
