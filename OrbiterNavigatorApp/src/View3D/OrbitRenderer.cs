/*
 * Draws one Kepler orbit as a dark green line strip, sampling its shape from GetShape into a
 * vertex buffer and rebuilding that buffer whenever the orbit raises its changed event. Points are
 * drawn offset by the focus point through the world matrix. The view and projection come from the
 * owning view's camera on each draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Orbiter_Navigator.Model;

namespace Orbiter_Navigator.View3D
{
	public class OrbitRenderer
	{
		#region Fields and Properties

		/// <summary>
		/// A single BasicEffect is shared by all instances and is recreated when a renderer is
		/// built for a different graphics device.
		/// </summary>
		private static BasicEffect effect;

		private VertexPositionColor[] vertices;

		private VertexDeclaration vertDecl;
		private VertexBuffer vertBuf;

		SystemView3D control;

		Matrix matrixTranslate;

		public Vector3 focusPoint
		{
			set
			{
				matrixTranslate = Matrix.CreateTranslation(value);
			}
		}

		KeplerOrbit orbit;
		#endregion

		#region Constructors and Init-Method
		public OrbitRenderer(SystemView3D control, Vector3 focusPoint, KeplerOrbit orbit)
		{
			this.control = control;
			this.focusPoint = focusPoint;
			this.orbit = orbit;
			orbit.changed += new KeplerOrbit.changedHandler(orbit_changed);

			Orbiter_Navigator.VectorMath.Vector3d pe, ap, an, dn;
			Orbiter_Navigator.VectorMath.Vector3d[] points = orbit.GetShape(3600, out pe, out ap, out an, out dn);

			vertices = new VertexPositionColor[points.Length];

			for (int i = 0; i < points.Length; i++)
				vertices[i] = new VertexPositionColor(points[i].ToVector3(), new Color(0, 0.2f, 0));

			vertBuf = new VertexBuffer(control.GraphicsDevice, VertexPositionColor.SizeInBytes * vertices.Length, BufferUsage.WriteOnly);
			vertBuf.SetData(vertices);

			vertDecl = new VertexDeclaration(control.GraphicsDevice, VertexPositionColor.VertexElements);

			matrixTranslate = Matrix.CreateTranslation(focusPoint);


			if (effect == null || effect.GraphicsDevice != control.GraphicsDevice)
			{
				effect = new BasicEffect(control.GraphicsDevice, null);
				effect.VertexColorEnabled = true;
			}
		}

		private void orbit_changed()
		{
			Orbiter_Navigator.VectorMath.Vector3d pe, ap, an, dn;
			Orbiter_Navigator.VectorMath.Vector3d[] points = orbit.GetShape(3600, out pe, out ap, out an, out dn);
			for (int i = 0; i < points.Length; i++)
				vertices[i] = new VertexPositionColor(points[i].ToVector3(), new Color(0, 0.2f, 0));

			// The vertex array from the constructor is overwritten in place, and the old buffer is
			// disposed before its replacement is created.
			vertBuf.Dispose();
			vertBuf = new VertexBuffer(control.GraphicsDevice, VertexPositionColor.SizeInBytes * vertices.Length, BufferUsage.WriteOnly);
			vertBuf.SetData(vertices);
		}

		#endregion

		public void Draw()
		{
			control.GraphicsDevice.VertexDeclaration = vertDecl;
			control.GraphicsDevice.Vertices[0].SetSource(vertBuf, 0, VertexPositionColor.SizeInBytes);

			effect.Projection = control.camera.projectionMatrix;
			effect.View = control.camera.viewMatrix;
			effect.World = matrixTranslate;
			effect.Begin();
			foreach (EffectPass pass in effect.CurrentTechnique.Passes)
			{
				pass.Begin();
				// A strip of n vertices gives n − 1 line segments.
				control.GraphicsDevice.DrawPrimitives(PrimitiveType.LineStrip, 0, vertices.Length - 1);
				pass.End();
			}
			effect.End();
		}
	}
}
