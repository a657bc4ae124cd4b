// Stand-in for the Revit API's geometry types (XYZ, UV, Transform), doing the real arithmetic.
using System;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() => this / GetLength();
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(double s, XYZ a) => new XYZ(s * a.X, s * a.Y, s * a.Z);
        public static XYZ operator *(XYZ a, double s) => s * a;
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class UV
    {
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }
        public double V { get; }

        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
    }

    /// <summary>
    /// Affine transform: a point maps to Origin + x BasisX + y BasisY + z BasisZ.
    /// </summary>
    public class Transform
    {
        /// <summary>
        /// The bases and origin are fixed here and have no setters, unlike Revit's Transform, where
        /// BasisX, BasisY, BasisZ and Origin can be set after starting from Identity.
        /// </summary>
        public Transform(XYZ basisX, XYZ basisY, XYZ basisZ, XYZ origin)
        {
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
            Origin = origin;
        }

        public static Transform Identity => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, XYZ.Zero);

        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
        public XYZ Origin { get; }

        public bool HasReflection => BasisX.CrossProduct(BasisY).DotProduct(BasisZ) < 0;

        public XYZ OfVector(XYZ v) => v.X * BasisX + v.Y * BasisY + v.Z * BasisZ;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public Transform ScaleBasis(double scale) => new Transform(scale * BasisX, scale * BasisY, scale * BasisZ, Origin);

        /// <summary>
        /// this × right: right is applied first.
        /// </summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ), OfPoint(right.Origin));

        /// <summary>
        /// Rotation by angle (radians, right-handed) about an axis through the origin.
        /// </summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var k = axis.Normalize();
            XYZ Rotate(XYZ v) => Math.Cos(angle) * v + Math.Sin(angle) * k.CrossProduct(v) + (1 - Math.Cos(angle)) * k.DotProduct(v) * k;
            return new Transform(Rotate(XYZ.BasisX), Rotate(XYZ.BasisY), Rotate(XYZ.BasisZ), XYZ.Zero);
        }
    }
}
