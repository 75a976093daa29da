/*
 * Builds 3x3 rotation matrices about the x and z axes, composes them by multiplication and applies
 * them to vectors. Angles are in radians, since Math.Cos and Math.Sin take radians.
 */
using System;

namespace Orbiter_Navigator.VectorMath
{
    /// <summary>
    /// Double precision 3x3 rotation matrix acting on column vectors: Transform(v, a * b) applies b
    /// first, then a.
    /// </summary>
    public class Matrixd
    {
        private readonly double[,] m = new double[3, 3];

        public static Matrixd CreateRotationX(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            Matrixd r = new Matrixd();
            r.m[0, 0] = 1;
            // Counterclockwise about x: (0,1,0) turns to (0,cos,sin).
            r.m[1, 1] = c; r.m[1, 2] = -s;
            r.m[2, 1] = s; r.m[2, 2] = c;
            return r;
        }

        public static Matrixd CreateRotationZ(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            Matrixd r = new Matrixd();
            // For example, an angle of π/2 maps (1,0,0) to (0,1,0).
            r.m[0, 0] = c; r.m[0, 1] = -s;
            r.m[1, 0] = s; r.m[1, 1] = c;
            r.m[2, 2] = 1;
            return r;
        }

        public static Matrixd operator *(Matrixd a, Matrixd b)
        {
            Matrixd r = new Matrixd();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    for (int k = 0; k < 3; k++)
                        r.m[i, j] += a.m[i, k] * b.m[k, j];
            return r;
        }

        internal Vector3d Transform(Vector3d v)
        {
            return new Vector3d(m[0, 0] * v.x + m[0, 1] * v.y + m[0, 2] * v.z,
                m[1, 0] * v.x + m[1, 1] * v.y + m[1, 2] * v.z,
                m[2, 0] * v.x + m[2, 1] * v.y + m[2, 2] * v.z);
        }
    }
}
