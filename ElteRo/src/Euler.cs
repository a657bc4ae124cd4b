using System;
using Autodesk.Revit.DB;

namespace ElteRo
{

	class Euler
	{
        readonly float yaw;
        readonly float pitch;
        readonly float roll;

		public float Yaw { get { return this.yaw; } }

		public float Pitch { get { return this.pitch; } }

		public float Roll { get { return this.roll; } }

		public Euler(float yaw, float pitch, float roll)
		{
			this.yaw = yaw;
			this.pitch = pitch;
			this.roll = roll;
		}

		public static Euler FromDirectionVector(XYZ direction)
		{
			// Yaw is measured from +Y, growing toward -X; e.g. a direction of (0,1,0) gives 0.
			float yaw = (float)Math.Atan2(-direction.X, direction.Y);
			// Requires a normalized direction; Z outside [-1, 1] gives NaN.
			float pitch = (float)Math.Asin(direction.Z);
			return new Euler(yaw, pitch, 0);
		}

		/// <summary>
		/// Converts orientation vectors direction and up to Euler angles.
		/// </summary>
		/// <param name="direction">Normalized direction vector.</param>
		/// <param name="up">Normalized up vector. May not be parallel to direction vector.</param>
		public static Euler FromOrientationVectors(XYZ direction, XYZ up)
		{
			// Precision of asin and atan2 suffers near poles, which results in nonunit vector being sometimes reported.
			// Because of that these cases need to be handled specially.

			double yaw, pitch, roll;
			// Straight up or down: yaw is undefined there, so it is fixed at 0 and the whole
			// rotation is put into roll.
			if (Math.Abs(direction.Z - 1.0) < 1.0e-6)
			{
				yaw = 0;
				pitch = +Math.PI / 2;
				roll = Math.Atan2(up.X, -up.Y);
			}
			else if (Math.Abs(direction.Z + 1.0) < 1.0e-6)
			{
				yaw = 0;
				pitch = -Math.PI / 2;
				roll = -Math.Atan2(-up.X, up.Y);
			}
			else
			{
				yaw = Math.Atan2(-direction.X, direction.Y);
				pitch = Math.Asin(direction.Z);
				// Removes the direction's share from world Z to get the zero-roll up vector; roll
				// is the signed angle from it to up.
				XYZ normZ = (XYZ.BasisZ - direction.Z * direction).Normalize();
				roll = Math.Atan2(normZ.CrossProduct(up).DotProduct(direction), normZ.DotProduct(up));
			}

			return new Euler((float)yaw, (float)pitch, (float)roll);
		}
	}

}
