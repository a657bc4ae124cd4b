/*
 * Holds an affine map of UV coordinates as two rows of three coefficients, built either directly
 * or from a real-world size, offset and angle, and applies it to Revit UV points through OfPoint.
 */
using Autodesk.Revit.DB;

namespace ElteRo
{
    // 2 float matrix transform used to transform uvs including applying rotation negation on v axis and scaling
    internal class UvTransform
    {
        public static readonly UvTransform Identity = new UvTransform(1, 1, 0, 0, 0);

        private readonly double a1;
        private readonly double a2;
        private readonly double a3;

        private readonly double b1;
        private readonly double b2;
        private readonly double b3;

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
        /// Shifts a point by the negated offset, rotates it by angleW in radians, then divides each
        /// axis by its real-world size; with size 2 and no offset or angle, u = 4 maps to 2, and a
        /// zero size makes the coefficients infinite.
        /// </summary>
        public UvTransform(double realWorldSizeU, double realWorldSizeV, double realWorldOffsetU, double realWorldOffsetV, double angleW)
        {
            double offsetU = -realWorldOffsetU;
            double offsetV = -realWorldOffsetV;
            double angle = angleW;

            double sizeU = 1 / realWorldSizeU;
            double sizeV = 1 / realWorldSizeV;

            a1 = sizeU * System.Math.Cos(angle);
            a2 = -sizeU * System.Math.Sin(angle);
            a3 = sizeU * (offsetU * System.Math.Cos(angle) - offsetV * System.Math.Sin(angle));
            b1 = sizeV * System.Math.Sin(angle);
            b2 = sizeV * System.Math.Cos(angle);
            b3 = sizeV * (offsetU * System.Math.Sin(angle) + offsetV * System.Math.Cos(angle));
        }

        public UV OfPoint(UV uv)
        {
            return new UV(a1 * uv.U + a2 * uv.V + a3, b1 * uv.U + b2 * uv.V + b3);
        }

        /// <summary>
        /// Compares all six coefficients exactly, with no tolerance; this overload does not replace
        /// object.Equals.
        /// </summary>
        public bool Equals(UvTransform t)
        {
            return a1 == t.a1 && a2 == t.a2 && a3 == t.a3 && b1 == t.b1 && b2 == t.b2 && b3 == t.b3;
        }
    }
}
