/*
 * Double-precision 3D vector with the arithmetic the orbit and view code needs, value equality,
 * and conversion to XNA's single-precision Vector3. Instances are mutable, and each operator
 * returns a new one.
 */
using System;

namespace Orbiter_Navigator.VectorMath
{
    /// <summary>
    /// Double precision vector. Only the public fields x, y and z travel in XML.
    /// </summary>
    public class Vector3d : ICloneable
    {
        public double x;
        public double y;
        public double z;

        public Vector3d()
        {
        }

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Returns a fresh instance on each access, so changing it leaves other users untouched.
        /// </summary>
        public static Vector3d Zero { get { return new Vector3d(); } }

        public static Vector3d UnitZ { get { return new Vector3d(0, 0, 1); } }

        /// <summary>
        /// A sum with a null operand is null, so callers can test the result against null.
        /// </summary>
        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            // == is not overloaded for Vector3d, so these are reference checks and do not call
            // Equals.
            if (a == null || b == null)
                return null;
            return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3d operator -(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3d operator *(Vector3d a, double f)
        {
            return new Vector3d(a.x * f, a.y * f, a.z * f);
        }

        public double Length()
        {
            return Math.Sqrt(LengthSquared());
        }

        public double LengthSquared()
        {
            return x * x + y * y + z * z;
        }

        public static double Dot(Vector3d a, Vector3d b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static Vector3d Cross(Vector3d a, Vector3d b)
        {
            // Right-handed: (1,0,0) × (0,1,0) gives (0,0,1).
            return new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        /// <summary>
        /// A zero vector gives NaN components.
        /// </summary>
        public static Vector3d Normalize(Vector3d v)
        {
            // For example, (3,0,4) has length 5 and becomes (0.6,0,0.8).
            return v * (1.0 / v.Length());
        }

        public static Vector3d Transform(Vector3d v, Matrixd m)
        {
            return m.Transform(v);
        }

        public object Clone()
        {
            return new Vector3d(x, y, z);
        }

        public override bool Equals(object obj)
        {
            Vector3d v = obj as Vector3d;
            // Compares components exactly, so values that differ only by rounding are unequal.
            return v != null && v.x == x && v.y == y && v.z == z;
        }

        public override int GetHashCode()
        {
            // The shifts give y and z different weights, so swapped components usually hash
            // differently.
            return x.GetHashCode() ^ (y.GetHashCode() << 1) ^ (z.GetHashCode() << 2);
        }

        public Microsoft.Xna.Framework.Vector3 ToVector3()
        {
            // Narrows to float, about seven significant digits, so large coordinates lose
            // precision.
            return new Microsoft.Xna.Framework.Vector3((float)x, (float)y, (float)z);
        }
    }
}
