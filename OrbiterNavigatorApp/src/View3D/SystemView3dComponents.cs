/*
 * Draws the 3D view's bodies and trajectory segments with the XNA graphics API. SphereRenderer
 * keeps one unit-sphere mesh, effect and vertex declaration in static fields shared by all
 * instances, and rebuilds them when a constructor sees a different graphics device. Each draw
 * scales that mesh to a size kept above a minimum on-screen angle and moves it to its position.
 * TrajectorySectionRenderer copies a run of points from an orbit shape into its own vertex buffer,
 * draws them as a line strip offset by the reference body's position, and labels maneuver sections
 * with their number. Both read the camera's view and projection matrices from the SystemView3D
 * control at draw time.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Orbiter_Navigator.Model;
using Orbiter_Navigator.Properties;
using Orbiter_Navigator.VectorMath;

namespace Orbiter_Navigator.View3D
{
    class SphereRenderer
    {
        /// <summary>
        /// Longitude columns per ring. The latitude ring count is the literal 16 used in
        /// CreateUnitSphere, in draw and in the index buffer size.
        /// </summary>
        private const int numSegments = 32;

        private Vector3 _position;
        public Vector3 position
        {
            get { return _position; }
            set { _position = value; }
        }

        private float _size;
        public float size
        {
            get { return _size; }
            set { _size = value; }
        }

        private float _renderSize;
        public float renderSize
        {
            get { return _renderSize; }
        }

        /// <summary>
        /// These are shared by every instance and tied to the device that created them. The
        /// constructor compares the effect's device with the control's to detect a new device.
        /// </summary>
        private static Effect effect = null;
        private static VertexBuffer vertBuf = null;
        private static IndexBuffer indexBuf = null;
        private static VertexDeclaration vertDecl = null;
        private SystemView3D control;

        private static void CreateUnitSphere(GraphicsDevice device, ref VertexBuffer vertBuf, ref IndexBuffer indexBuf)
        {
            // The mesh has 17 latitude rings (0 to π in steps of π/16) by 33 columns (0 to 2π in
            // steps of π/16), which makes 561 vertices. The last column repeats the first position
            // so that texture u can run from 0 to 1.
            int numVertices = (16 + 1) * (numSegments + 1);
            vertBuf = new VertexBuffer(device, numVertices * VertexPositionNormalTexture.SizeInBytes, BufferUsage.WriteOnly);
            // 2112 bytes = 16 bands × 33 columns × 2 indices × 2 bytes. This must equal the size
            // of the indices array filled below.
            indexBuf = new IndexBuffer(device, 2112, BufferUsage.WriteOnly, IndexElementSize.SixteenBits);
            VertexPositionNormalTexture[] vertices = new VertexPositionNormalTexture[numVertices];
            float latitude = 0;
            int indexOffset = 0;
            while (indexOffset <= 16)
            {
                int segmentOffset = 0;
                float longitude = 0;
                while (segmentOffset <= numSegments)
                {
                    float cosLongitude = (float)Math.Cos(longitude);
                    float cosLatitude = (float)Math.Cos(latitude);
                    float sinLongitude = (float)Math.Sin(longitude);
                    float sinLatitude = (float)Math.Sin(latitude);
                    // Y is the pole axis, so latitude 0 gives (0, 1, 0). On a unit sphere the
                    // position also serves as the normal.
                    Vector3 vertex = new Vector3(sinLatitude * cosLongitude, cosLatitude, sinLatitude * -sinLongitude);
                    vertices[indexOffset * (numSegments + 1) + segmentOffset] =
                        new VertexPositionNormalTexture(vertex, vertex, new Vector2(longitude / (2.0f * (float)Math.PI),
                            latitude / ((float)Math.PI)));
                    segmentOffset++;
                    longitude += (float)Math.PI / 16.0f;
                }
                indexOffset++;
                latitude += (float)Math.PI / 16.0f;
            }
            vertBuf.SetData<VertexPositionNormalTexture>(vertices);

            //
            //   0    1    2    3    4    5     6
            //  /-\  /-\  /-\  /-\  /-\  /-\   /-\
            // o---o---o---o---o---o---o---o---o 0
            //  \-/  \-/  \-/  \-/  \-/  \-/   \-/
            //   o    o    o    o    o    o     o  1

            int idx = 0;
            // Each of the 16 bands becomes one triangle strip that alternates between the vertex
            // in the next ring and the vertex above it in the same column.
            short[] indices = new short[16 * (numSegments + 1) * 2];
            for (indexOffset = 0; indexOffset < 16; indexOffset++)
            {
                for (int segmentOffset = 0; segmentOffset <= numSegments; segmentOffset++)
                {
                    indices[idx++] = (short)((indexOffset + 1) * (numSegments + 1) + segmentOffset);
                    indices[idx++] = (short)(indexOffset * (numSegments + 1) + segmentOffset);
                }
            }
            indexBuf.SetData<short>(indices);
        }

        public SphereRenderer(SystemView3D control)
        {
            this.control = control;

            // Only the effect's device is compared. Clearing vertBuf is enough to make the check
            // below rebuild both buffers.
            if (effect != null && (effect.GraphicsDevice != control.GraphicsDevice))
            {
                // Our graphics device has been reinitialized, so dump our
                // static data and recreate it.
                effect = null;
                vertBuf = null;
                vertDecl = null;
            }

            if (effect == null)
            {
                // The light sits at the origin. The camera position is set only once, when the
                // effect loads, and is not updated on each draw.
                effect = control.content.Load<Effect>("BlinnPhongPointLight");
                effect.CurrentTechnique = effect.Techniques["PerPixel"];
                effect.Parameters["specular_exponent"].SetValue(32);
                effect.Parameters["diffuse_factor"].SetValue(0.9f);
                effect.Parameters["specular_factor"].SetValue(0f);
                effect.Parameters["ambient_factor"].SetValue(0.05f);
                effect.Parameters["Lamp0Pos"].SetValue(Vector3.Zero);
                effect.Parameters["CamPos"].SetValue(control.camera.position);
            }
            if (vertBuf == null || indexBuf == null)
                CreateUnitSphere(control.GraphicsDevice, ref vertBuf, ref indexBuf);

            if (vertDecl == null)
            {
                vertDecl = new VertexDeclaration(control.GraphicsDevice,
                        VertexPositionNormalTexture.VertexElements);
            }
        }

        public void draw()
        {
            control.GraphicsDevice.VertexDeclaration = vertDecl;
            control.GraphicsDevice.Vertices[0].SetSource(vertBuf, 0, VertexPositionNormalTexture.SizeInBytes);
            control.GraphicsDevice.Indices = indexBuf;
            effect.Parameters["ViewIXf"].SetValue(control.camera.viewMatrix);

            // This keeps a small or distant sphere visible. If its angular radius
            // atan(size/distance) is under fieldOfView/200, the render radius is raised to
            // tan(minimum)·distance. Example: with a minimum of 0.004, size 1 and distance 1000,
            // atan gives 0.001, so the radius becomes about 4.
            float minAngularRadius = control.camera.fieldOfView / 200.0f;
            float distance = (position - control.camera.position).Length();

            if (minAngularRadius > Math.Atan(size / distance)) // adjust size to ensure visibility
            {
                _renderSize = (float)Math.Tan(minAngularRadius) * distance;
            }
            else
            {
                _renderSize = size;
            }

            // Scaling comes before translation so the unit sphere is resized about its centre and
            // then moved.
            Matrix worldXf =
                Matrix.CreateScale(_renderSize) *
                Matrix.CreateTranslation(_position);
            effect.Parameters["WorldXf"].SetValue(worldXf);
            effect.Parameters["WorldViewProj"].SetValue(
                worldXf * control.camera.viewMatrix * control.camera.projectionMatrix);

            /**************************/
            /*Draw the filled globes. */
            /**************************/
            effect.Begin();
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Begin();
                // There is one call per band. Each strip starts at index i·66, and its 66 indices
                // make 64 triangles.
                for (int i = 0; i < 16; i++)
                {
                    control.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleStrip, 0, 0,
                       (vertBuf.SizeInBytes / VertexPositionNormalTexture.SizeInBytes), i * (numSegments + 1) * 2, ((numSegments + 1) * 2 - 2));
                }
                pass.End();
            }
            effect.End();
        }
    }

    /// <summary>
    /// Intersects returns null for any ray, so ray tests never pick a section. The position and
    /// name properties give the label's world point and its text.
    /// </summary>
    class TrajectorySectionRenderer : IFocusable
    {
        public Maneuver maneuver; // can be null if this is the part of the orbit not comming from a maneuver
        public int maneuverNumber; // -1 if it is not from a maneuver
        private SystemView3D control;
        private VertexBuffer vertBuf;
        private int numVertices;
        private VertexDeclaration vertDecl;
        private CelBody referenceBody;

        protected SpriteBatch nameSprite;

        protected static SpriteFont spriteFont;

        /// <summary>
        /// The first point of the section, relative to the reference body. Draw and position add
        /// the body's current position to it.
        /// </summary>
        private Vector3 labelAnchor;

        public bool selected;

        public Vector3 position
        {
            get
            {
                return labelAnchor + referenceBody.position.ToVector3();
            }
        }

        public IFocusable Intersects(Ray ray)
        {
            return null;
        }

        public string name
        {
            get
            {
                return "Maneuver " + maneuverNumber.ToString();
            }
        }


        /// <summary>
        /// Shared with spriteFont across all instances, and recreated together with the font when a
        /// constructor sees a different device.
        /// </summary>
        private static BasicEffect effect = null;

        /// <summary>
        /// This constructor leaves the vertex data unset, so update must run before Draw.
        /// </summary>
        public TrajectorySectionRenderer(SystemView3D control)
        {
            this.control = control;
            if (effect == null || effect.GraphicsDevice != control.GraphicsDevice)
            {
                effect = new BasicEffect(control.GraphicsDevice, null);
                effect.LightingEnabled = true;
                spriteFont = control.content.Load<SpriteFont>("ManeuverLabel");
            }

            // Each instance owns a SpriteBatch for drawing its label.
            nameSprite = new SpriteBatch(control.GraphicsDevice);
        }

        /// <summary>
        /// Create a trajectory renderer from the specified shape.
        /// </summary>
        /// <param name="shape">The array containing the collection of points to render the path from.</param>
        /// <param name="startIndex">The starting index in the shape array to render from.</param>
        /// <param name="endIndex">The ending index in the shape array to render to.</param>
        /// <param name="maneuver">An optional maneuver from where this section is departing. This may be null if startIndex == 0.</param>
        /// <param name="referenceBody">The body to use as a frame of reference. This is the focus of an associated orbit.</param>
        /// <param name="control">The SystemView3D control that will be the context for subsequent rendering calls.</param>
        public TrajectorySectionRenderer(Vector3d[] shape, int startIndex, int endIndex, Maneuver maneuver, CelBody referenceBody, SystemView3D control)
        {
            // control must be set first because update creates its buffers on control's device.
            this.control = control;
            update(shape, startIndex, endIndex, maneuver, referenceBody);
            if (effect == null || effect.GraphicsDevice != control.GraphicsDevice)
            {
                effect = new BasicEffect(control.GraphicsDevice, null);
                effect.LightingEnabled = true;
                spriteFont = control.content.Load<SpriteFont>("ManeuverLabel");
            }

            nameSprite = new SpriteBatch(control.GraphicsDevice);
        }

        public void update(Vector3d[] shape, int startIndex, int endIndex, Maneuver maneuver, CelBody referenceBody)
        {
            this.maneuver = maneuver;
            if (maneuver != null)
            {
                // Displayed numbers are one-based, so index 0 shows as M1.
                maneuverNumber = maneuver.index + 1;
            }
            else
            {
                maneuverNumber = -1;
            }
            this.referenceBody = referenceBody;
            // Both indices are inclusive: startIndex 10 and endIndex 19 copy 10 points, which draw
            // as 9 segments. At least one point is needed because labelAnchor reads verts[0].
            VertexPosition[] verts = new VertexPosition[(endIndex - startIndex + 1)];
            for (int i = startIndex; i <= endIndex; i++)
            {
                verts[i - startIndex] = new VertexPosition(shape[i].ToVector3());
            }
            numVertices = verts.Length;
            // The buffers of an earlier update are released before they are replaced.
            if (vertBuf != null) vertBuf.Dispose();
            if (vertDecl != null) vertDecl.Dispose();
            vertBuf = new VertexBuffer(control.GraphicsDevice,
                VertexPosition.SizeInBytes * verts.Length,
                BufferUsage.WriteOnly);
            vertBuf.SetData<VertexPosition>(verts);
            vertDecl = new VertexDeclaration(control.GraphicsDevice, VertexPosition.VertexElements);

            labelAnchor = verts[0].Position;
        }

        public void Draw()
        {
            control.GraphicsDevice.VertexDeclaration = vertDecl;
            control.GraphicsDevice.Vertices[0].SetSource(vertBuf, 0, VertexPosition.SizeInBytes);

            {
                effect.Projection = control.camera.projectionMatrix;
                effect.View = control.camera.viewMatrix;
                // Shape points are relative to the reference body, so the world transform moves
                // them to the body's current position on each draw.
                effect.World = Matrix.CreateTranslation(referenceBody.position.ToVector3());
                // Maneuver sections are blue, brighter when selected, and other sections are
                // orange. The label reuses this color.
                if (maneuver != null)
                {
                    if (selected)
                        effect.EmissiveColor = new Vector3(0f, 0.75f, 1f);
                    else
                        effect.EmissiveColor = new Vector3(0f, 0.2f, 0.75f);
                }
                else
                {
                    effect.EmissiveColor = Color.Orange.ToVector3();
                }

                effect.Begin();

                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Begin();
                    // A strip of n vertices has n - 1 lines.
                    control.GraphicsDevice.DrawPrimitives(PrimitiveType.LineStrip, 0, numVertices - 1);
                    pass.End();
                }

                effect.End();
                if (maneuver != null)
                {
                    // The anchor is already in world space, so the identity world matrix is
                    // passed. The screen point is rounded to whole pixels for the text.
                    Vector3 lineProject = control.GraphicsDevice.Viewport.Project(
                        labelAnchor + referenceBody.position.ToVector3(),
                        control.camera.projectionMatrix, control.camera.viewMatrix, Matrix.Identity);

                    // SaveState restores the device state that the sprite batch changes, so later
                    // 3D drawing is not affected.
                    nameSprite.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);
                    nameSprite.DrawString(spriteFont, "M" + maneuverNumber.ToString(),
                                      new Vector2((float)Math.Round(lineProject.X), (float)Math.Round(lineProject.Y)),
                                      new Color(effect.EmissiveColor));
                    nameSprite.End();
                }
            }
        }
    }
}
