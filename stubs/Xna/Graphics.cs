// Stand-in for the XNA Framework 3.x renderer (Microsoft.Xna.Framework.Graphics): only the members the
// navigator calls. Viewport projection is real; drawing, effects and buffer uploads do nothing.
using System;
using System.Collections.Generic;
using Num = System.Numerics;

namespace Microsoft.Xna.Framework.Graphics
{
	public enum Blend { One, SourceAlpha, InverseSourceAlpha }
	public enum BlendFunction { Add }
	public enum BufferUsage { WriteOnly }
	public enum IndexElementSize { SixteenBits }
	public enum PrimitiveType { LineList, LineStrip, TriangleList, TriangleStrip }
	public enum SpriteBlendMode { AlphaBlend, Additive }
	public enum SpriteSortMode { Deferred }
	public enum SaveStateMode { SaveState }
	public enum VertexElementFormat { Vector2, Vector3, Color }
	public enum VertexElementMethod { Default }
	public enum VertexElementUsage { Position, Normal, TextureCoordinate, Color }

	public interface IGraphicsDeviceService
	{
		GraphicsDevice GraphicsDevice { get; }
	}

	public class GraphicsDevice
	{
		private readonly RenderState renderState = new RenderState();
		private readonly VertexStreamCollection vertices = new VertexStreamCollection();

		public RenderState RenderState { get { return renderState; } }
		public VertexStreamCollection Vertices { get { return vertices; } }
		public Viewport Viewport { get; set; }
		public VertexDeclaration VertexDeclaration { get; set; }
		public IndexBuffer Indices { get; set; }

		public void Clear(Color color)
		{
		}

		public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
		{
		}

		public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount)
		{
		}

		public void Present()
		{
		}
	}

	public class RenderState
	{
		public Blend SourceBlend { get; set; }
		public Blend AlphaSourceBlend { get; set; }
		public Blend DestinationBlend { get; set; }
		public Blend AlphaDestinationBlend { get; set; }
		public BlendFunction BlendFunction { get; set; }
	}

	public class VertexStreamCollection
	{
		/// <summary>
		/// Each index read gives a new stream, and SetSource keeps nothing, so no vertex buffer is
		/// ever bound; XNA binds the buffer to that stream for later draws.
		/// </summary>
		public VertexStream this[int index] { get { return new VertexStream(); } }
	}

	public class VertexStream
	{
		public void SetSource(VertexBuffer vertexBuffer, int offsetInBytes, int vertexStride)
		{
		}
	}

	public struct Viewport
	{
		public int X;
		public int Y;
		public int Width;
		public int Height;
		public float MinDepth;
		public float MaxDepth;

		/// <summary>
		/// World position to screen pixels and depth.
		/// </summary>
		public Vector3 Project(Vector3 source, Matrix projection, Matrix view, Matrix world)
		{
			Num.Vector4 clip = Num.Vector4.Transform(source.ToNumerics(), world.value * view.value * projection.value);
			return new Vector3((clip.X / clip.W + 1f) * 0.5f * Width + X,
				(1f - clip.Y / clip.W) * 0.5f * Height + Y,
				clip.Z / clip.W * (MaxDepth - MinDepth) + MinDepth);
		}

		/// <summary>
		/// Screen pixels and depth back to a world position.
		/// </summary>
		public Vector3 Unproject(Vector3 source, Matrix projection, Matrix view, Matrix world)
		{
			Num.Matrix4x4 inverse;
			Num.Matrix4x4.Invert(world.value * view.value * projection.value, out inverse);
			Num.Vector3 ndc = new Num.Vector3((source.X - X) / Width * 2f - 1f,
				1f - (source.Y - Y) / Height * 2f,
				(source.Z - MinDepth) / (MaxDepth - MinDepth));
			Num.Vector4 w = Num.Vector4.Transform(ndc, inverse);
			return new Vector3(w.X / w.W, w.Y / w.W, w.Z / w.W);
		}
	}

	public class VertexBuffer
	{
		private readonly int sizeInBytes;

		public VertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage)
		{
			this.sizeInBytes = sizeInBytes;
		}

		public int SizeInBytes { get { return sizeInBytes; } }

		public void SetData<T>(T[] data) where T : struct
		{
		}

		public void Dispose()
		{
		}
	}

	public class IndexBuffer
	{
		public IndexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage, IndexElementSize elementSize)
		{
		}

		public void SetData<T>(T[] data) where T : struct
		{
		}
	}

	public struct VertexElement
	{
		public VertexElement(short stream, short offset, VertexElementFormat elementFormat, VertexElementMethod elementMethod, VertexElementUsage elementUsage, byte usageIndex)
		{
		}
	}

	public class VertexDeclaration
	{
		public VertexDeclaration(GraphicsDevice graphicsDevice, VertexElement[] elements)
		{
		}

		public void Dispose()
		{
		}
	}

	public struct VertexPositionColor
	{
		public Vector3 Position;
		public Color Color;

		public VertexPositionColor(Vector3 position, Color color)
		{
			Position = position;
			Color = color;
		}

		public static readonly int SizeInBytes = 16;
		public static readonly VertexElement[] VertexElements = {
			new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
			new VertexElement(0, 12, VertexElementFormat.Color, VertexElementMethod.Default, VertexElementUsage.Color, 0) };
	}

	public struct VertexPositionNormalTexture
	{
		public Vector3 Position;
		public Vector3 Normal;
		public Vector2 TextureCoordinate;

		public VertexPositionNormalTexture(Vector3 position, Vector3 normal, Vector2 textureCoordinate)
		{
			Position = position;
			Normal = normal;
			TextureCoordinate = textureCoordinate;
		}

		public static readonly int SizeInBytes = 32;
		public static readonly VertexElement[] VertexElements = {
			new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
			new VertexElement(0, 12, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 0),
			new VertexElement(0, 24, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0) };
	}

	public class EffectPool
	{
	}

	public class EffectPass
	{
		public void Begin()
		{
		}

		public void End()
		{
		}
	}

	public class EffectTechnique
	{
		/// <summary>
		/// Every technique has exactly one pass here, whereas XNA's passes come from the compiled
		/// effect.
		/// </summary>
		private readonly List<EffectPass> passes = new List<EffectPass> { new EffectPass() };

		public List<EffectPass> Passes { get { return passes; } }
	}

	public class EffectParameter
	{
		public void SetValue(int value) { }
		public void SetValue(float value) { }
		public void SetValue(Vector3 value) { }
		public void SetValue(Matrix value) { }
	}

	public class EffectTechniqueCollection
	{
		/// <summary>
		/// Any name gives a fresh one-pass technique; XNA gives null for a technique name the
		/// effect does not define.
		/// </summary>
		public EffectTechnique this[string name] { get { return new EffectTechnique(); } }
	}

	public class EffectParameterCollection
	{
		/// <summary>
		/// Any name gives a fresh parameter whose SetValue does nothing; XNA gives null for a
		/// parameter the effect does not define, so null checks on parameters never fire here.
		/// </summary>
		public EffectParameter this[string name] { get { return new EffectParameter(); } }
	}

	public class Effect
	{
		private readonly GraphicsDevice graphicsDevice;

		internal Effect(GraphicsDevice graphicsDevice)
		{
			this.graphicsDevice = graphicsDevice;
			CurrentTechnique = new EffectTechnique();
		}

		public GraphicsDevice GraphicsDevice { get { return graphicsDevice; } }
		public EffectTechnique CurrentTechnique { get; set; }
		public EffectTechniqueCollection Techniques { get { return new EffectTechniqueCollection(); } }
		public EffectParameterCollection Parameters { get { return new EffectParameterCollection(); } }

		public void Begin()
		{
		}

		public void End()
		{
		}
	}

	public class BasicEffect : Effect
	{
		public BasicEffect(GraphicsDevice device, EffectPool effectPool) : base(device)
		{
		}

		public bool LightingEnabled { get; set; }
		public bool VertexColorEnabled { get; set; }
		public Matrix Projection { get; set; }
		public Matrix View { get; set; }
		public Matrix World { get; set; }
		public Vector3 EmissiveColor { get; set; }
	}

	public class SpriteFont
	{
		internal SpriteFont()
		{
		}

		/// <summary>
		/// Fixed at 14 for every font, whereas XNA reads the line spacing from the loaded font.
		/// </summary>
		public int LineSpacing { get { return 14; } }
	}

	public class SpriteBatch
	{
		public SpriteBatch(GraphicsDevice graphicsDevice)
		{
		}

		public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode)
		{
		}

		public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color)
		{
		}

		public void End()
		{
		}
	}
}
