/*
 * Defines a position-only vertex layout for XNA: one Vector3 at offset 0, so each vertex is 12
 * bytes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Orbiter_Navigator.View3D
{
	public struct VertexPosition
	{
		public Vector3 Position;

		public VertexPosition(Vector3 position)
		{
			Position = position;
		}

		public static readonly VertexElement[] VertexElements = { new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0) };

		public static readonly int SizeInBytes = 3 * sizeof(float);
	}
}
