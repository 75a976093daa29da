// Stand-in for the XNA Framework 3.x math types (Microsoft.Xna.Framework), which no registry serves.
// Only the members the navigator calls; the math is real and hands on to System.Numerics.
using System;
using Num = System.Numerics;

namespace Microsoft.Xna.Framework
{
	public struct Vector2
	{
		public float X;
		public float Y;

		public Vector2(float x, float y)
		{
			X = x;
			Y = y;
		}
	}

	public struct Vector3
	{
		public float X;
		public float Y;
		public float Z;

		public Vector3(float value) : this(value, value, value)
		{
		}

		public Vector3(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		internal Vector3(Num.Vector3 v) : this(v.X, v.Y, v.Z)
		{
		}

		internal Num.Vector3 ToNumerics()
		{
			return new Num.Vector3(X, Y, Z);
		}

		public static Vector3 Zero { get { return new Vector3(); } }
		public static Vector3 Up { get { return new Vector3(0, 1, 0); } }
		public static Vector3 UnitX { get { return new Vector3(1, 0, 0); } }
		public static Vector3 UnitY { get { return new Vector3(0, 1, 0); } }
		public static Vector3 UnitZ { get { return new Vector3(0, 0, 1); } }

		public float Length()
		{
			return ToNumerics().Length();
		}

		public void Normalize()
		{
			this = Normalize(this);
		}

		public static Vector3 Normalize(Vector3 v)
		{
			return new Vector3(Num.Vector3.Normalize(v.ToNumerics()));
		}

		public static float Dot(Vector3 a, Vector3 b)
		{
			return Num.Vector3.Dot(a.ToNumerics(), b.ToNumerics());
		}

		public static Vector3 Cross(Vector3 a, Vector3 b)
		{
			return new Vector3(Num.Vector3.Cross(a.ToNumerics(), b.ToNumerics()));
		}

		/// <summary>
		/// Row vector times matrix, as XNA does.
		/// </summary>
		public static Vector3 Transform(Vector3 v, Matrix m)
		{
			return new Vector3(Num.Vector3.Transform(v.ToNumerics(), m.value));
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static Vector3 operator -(Vector3 a) { return new Vector3(-a.X, -a.Y, -a.Z); }
		public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.X * f, a.Y * f, a.Z * f); }
		public static Vector3 operator /(Vector3 a, float f) { return new Vector3(a.X / f, a.Y / f, a.Z / f); }
		public static bool operator ==(Vector3 a, Vector3 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }

		public override bool Equals(object obj)
		{
			return obj is Vector3 && this == (Vector3)obj;
		}

		public override int GetHashCode()
		{
			return ToNumerics().GetHashCode();
		}
	}

	public struct Matrix
	{
		internal Num.Matrix4x4 value;

		internal Matrix(Num.Matrix4x4 value)
		{
			this.value = value;
		}

		public static Matrix Identity { get { return new Matrix(Num.Matrix4x4.Identity); } }

		public static Matrix CreateLookAt(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector)
		{
			return new Matrix(Num.Matrix4x4.CreateLookAt(cameraPosition.ToNumerics(), cameraTarget.ToNumerics(), cameraUpVector.ToNumerics()));
		}

		public static Matrix CreatePerspectiveFieldOfView(float fieldOfView, float aspectRatio, float nearPlaneDistance, float farPlaneDistance)
		{
			return new Matrix(Num.Matrix4x4.CreatePerspectiveFieldOfView(fieldOfView, aspectRatio, nearPlaneDistance, farPlaneDistance));
		}

		public static Matrix CreateTranslation(Vector3 position)
		{
			return new Matrix(Num.Matrix4x4.CreateTranslation(position.ToNumerics()));
		}

		public static Matrix CreateScale(float scale)
		{
			return new Matrix(Num.Matrix4x4.CreateScale(scale));
		}

		public static Matrix CreateRotationY(float radians)
		{
			return new Matrix(Num.Matrix4x4.CreateRotationY(radians));
		}

		public static Matrix CreateFromAxisAngle(Vector3 axis, float angle)
		{
			return new Matrix(Num.Matrix4x4.CreateFromAxisAngle(axis.ToNumerics(), angle));
		}

		public static Matrix operator *(Matrix a, Matrix b)
		{
			return new Matrix(a.value * b.value);
		}
	}

	public static class MathHelper
	{
		public static float ToRadians(float degrees)
		{
			return degrees * (float)(Math.PI / 180.0);
		}
	}

	public struct BoundingSphere
	{
		public Vector3 Center;
		public float Radius;

		public BoundingSphere(Vector3 center, float radius)
		{
			Center = center;
			Radius = radius;
		}
	}

	public struct Ray
	{
		public Vector3 Position;
		public Vector3 Direction;

		public Ray(Vector3 position, Vector3 direction)
		{
			Position = position;
			Direction = direction;
		}

		/// <summary>
		/// Distance along the ray to the sphere, 0 from inside it, null when the ray misses.
		/// </summary>
		public float? Intersects(BoundingSphere sphere)
		{
			Vector3 toCenter = sphere.Center - Position;
			float radiusSquared = sphere.Radius * sphere.Radius;
			float distanceSquared = Vector3.Dot(toCenter, toCenter);
			if (distanceSquared <= radiusSquared)
				return 0;
			// Divides by the direction's length, so the result is a distance in world units for
			// any non-zero direction; XNA's Ray.Intersects uses the dot product as it is, and the
			// two agree for a unit direction. Example: origin at zero, direction (0,0,2), sphere
			// at (0,0,10) with radius 1 gives along = 20 / 2 = 10, offset 0, and 10 - 1 = 9 here.
			float along = Vector3.Dot(toCenter, Direction) / Direction.Length();
			if (along < 0)
				return null;
			float offsetSquared = distanceSquared - along * along;
			if (offsetSquared > radiusSquared)
				return null;
			return along - (float)Math.Sqrt(radiusSquared - offsetSquared);
		}
	}

	public struct Color
	{
		public byte R;
		public byte G;
		public byte B;
		public byte A;

		public Color(float r, float g, float b)
		{
			R = ToByte(r);
			G = ToByte(g);
			B = ToByte(b);
			A = 255;
		}

		public Color(Vector3 rgb) : this(rgb.X, rgb.Y, rgb.Z)
		{
		}

		private static byte ToByte(float value)
		{
			return (byte)Math.Round(Math.Max(0f, Math.Min(1f, value)) * 255f);
		}

		private static Color From(System.Drawing.Color c)
		{
			return new Color(c.R / 255f, c.G / 255f, c.B / 255f);
		}

		public Vector3 ToVector3()
		{
			return new Vector3(R / 255f, G / 255f, B / 255f);
		}

		public static Color Black { get { return From(System.Drawing.Color.Black); } }
		public static Color Goldenrod { get { return From(System.Drawing.Color.Goldenrod); } }
		public static Color LightBlue { get { return From(System.Drawing.Color.LightBlue); } }
		public static Color LightGoldenrodYellow { get { return From(System.Drawing.Color.LightGoldenrodYellow); } }
		public static Color Orange { get { return From(System.Drawing.Color.Orange); } }
		public static Color Yellow { get { return From(System.Drawing.Color.Yellow); } }
	}
}
