/*
 * Draws a celestial body as a lit sphere, with an orbit if it has a parent and a name label, and
 * lets the view pick it with a ray. All instances share one unit-sphere mesh, effect, vertex
 * declaration and label font held in static fields. The constructor builds these on first use and
 * rebuilds them when a renderer is made for a different graphics device. The constructor also
 * subscribes to the body's position-change event, which keeps the cached position, world matrix
 * and orbit focus in step and asks the control to repaint. Draw skips distant bodies, enlarges
 * tiny ones to a minimum on-screen size and leaves that enlarged radius for Intersects.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using Orbiter_Navigator.Model;

namespace Orbiter_Navigator.View3D
{
    public class CelestialBodyRenderer : IFocusable
    {
        /// <summary>
        /// Slices around the equator; the sphere gets half as many bands from pole to pole. At 32
        /// this gives 33 × 17 = 561 vertices and 1056 indices.
        /// </summary>
        private const int numSegments = 32;

        /// <summary>
        /// Shared by every instance and tied to the device they were created on, which is why the
        /// constructor drops them all, font included, when a renderer is built for another device.
        /// </summary>
        private static Effect effect;
        private static VertexBuffer vertBuf;
        private static IndexBuffer indexBuf;
        private static VertexDeclaration vertDecl;

        protected Matrix _matrixScaleRotateTranslate;
        private Vector3 _position;

        protected SystemView3D control;
        private CelBody body;

        /// <summary>
        /// Used both for drawing and for ray picking. It starts as the body radius, and Draw may
        /// enlarge it so that small distant bodies stay visible and clickable.
        /// </summary>
        public float representativeSphereRadius;

        protected OrbitRenderer orbitRenderer;
        protected SpriteBatch labelSpriteBatch;
        protected static SpriteFont labelSpriteFont;

        public Vector3 position
        {
            get { return _position; }
        }

        /// <summary>
        /// Tests against the sphere as last drawn, so a body enlarged for visibility is also easier
        /// to pick. Returns this renderer on a hit and null on a miss.
        /// </summary>
        public IFocusable Intersects(Ray ray)
        {
            if (ray.Intersects(new BoundingSphere(_position, representativeSphereRadius)).HasValue)
                return this;
            else
                return null;
        }

        public string name
        {
            get
            {
                return body.name;
            }
        }

        /// <summary>
        /// Builds rings of numSegments + 1 vertices from the north pole (phi = 0, y = 1) to the
        /// south pole (phi = π). Each ring repeats its first position at theta = 2π, so the texture
        /// u coordinate runs from 0 to 1 without wrapping.
        /// </summary>
        static void CreateUnitSphere(GraphicsDevice device, ref VertexBuffer vertBuf, ref IndexBuffer indexBuf)
        {
            int numVerts = (numSegments + 1) * (numSegments / 2 + 1);

            vertBuf = new VertexBuffer(device, numVerts * VertexPositionNormalTexture.SizeInBytes, BufferUsage.WriteOnly);
            indexBuf = new IndexBuffer(device, numSegments * (numSegments + 1) * sizeof(short), BufferUsage.WriteOnly, IndexElementSize.SixteenBits);

            VertexPositionNormalTexture[] verts = new VertexPositionNormalTexture[numVerts];

            float theta = 0.0f;
            float dtheta = (float)(2.0f * Math.PI / numSegments);
            float phi = 0.0f;
            float dphi = (float)(1.0f * Math.PI / (numSegments / 2));

            for (int i = 0; i <= numSegments / 2; i++)
            {
                theta = 0.0f;
                for (int j = 0; j <= numSegments; j++)
                {
                    float cosTheta = (float)Math.Cos(theta);
                    float cosPhi = (float)Math.Cos(phi);
                    float sinTheta = (float)Math.Sin(theta);
                    float sinPhi = (float)Math.Sin(phi);

                    // On a unit sphere the position is also the outward normal, so v is passed
                    // twice.
                    Vector3 v = new Vector3(sinPhi * cosTheta, cosPhi, sinPhi * -sinTheta);

                    verts[i * (numSegments + 1) + j] = new VertexPositionNormalTexture(v, v, new Vector2(theta / (2 * (float)Math.PI), phi / (float)Math.PI));
                    theta += dtheta;
                }
                phi += dphi;
            }

            vertBuf.SetData(verts);

            // Each band between ring i and ring i + 1 becomes one strip of 2 × 33 = 66 indices,
            // alternating between the lower and upper ring. Draw relies on this layout when it
            // starts band i at index i × 66 and draws 64 triangles.
            int k = 0;
            short[] indices = new short[numSegments * (numSegments + 1)];
            for (int i = 0; i < numSegments / 2; i++)
            {
                for (int j = 0; j <= numSegments; j++)
                {
                    indices[k++] = (short)((i + 1) * (numSegments + 1) + j);
                    indices[k++] = (short)(i * (numSegments + 1) + j);
                }
            }
            indexBuf.SetData(indices);
        }

        public CelestialBodyRenderer(SystemView3D control, CelBody body)
        {
            this.control = control;
            this.body = body;
            if (effect != null && effect.GraphicsDevice != control.GraphicsDevice)
            {
                effect = null;
                vertBuf = null;
                vertDecl = null;
                indexBuf = null;
                labelSpriteFont = null;
            }

            if (effect == null)
            {
                effect = control.content.Load<Effect>("BlinnPhongPointLight");
                effect.CurrentTechnique = effect.Techniques["PerPixel"];
                effect.Parameters["specular_exponent"].SetValue(numSegments);
                effect.Parameters["diffuse_factor"].SetValue(0.9f);
                effect.Parameters["specular_factor"].SetValue(0.0f);
                effect.Parameters["ambient_factor"].SetValue(0.05f);
                effect.Parameters["Lamp0Pos"].SetValue(Vector3.Zero);
                effect.Parameters["CamPos"].SetValue(control.camera.position);
            }

            if (vertBuf == null || indexBuf == null)
            {
                CreateUnitSphere(control.GraphicsDevice, ref vertBuf, ref indexBuf);
            }

            if (vertDecl == null)
            {
                vertDecl = new VertexDeclaration(control.GraphicsDevice, VertexPositionNormalTexture.VertexElements);
            }

            _position = body.position.ToVector3();
            _matrixScaleRotateTranslate = Matrix.CreateScale((float)body.radius) * Matrix.CreateTranslation(_position);

            representativeSphereRadius = (float)body.radius;

            // Draw checks orbitRenderer for null, but body_positionChanged relies on it being set
            // whenever the body has a parent.
            if (body.parent != null)
            {
                orbitRenderer = new OrbitRenderer(control, body.parent.position.ToVector3(), body.orbit);
            }

            labelSpriteBatch = new SpriteBatch(control.GraphicsDevice);
            if (labelSpriteFont == null)
            {
                labelSpriteFont = control.content.Load<SpriteFont>("CelBodyLabel");
            }
            body.positionChanged += new CelBody.PositionChanged(body_positionChanged);
        }

        /// <summary>
        /// Runs when the body moves. It recomputes the world matrix at true radius, moves the
        /// orbit's focus to the parent's new position and invalidates the control so that Draw runs
        /// again.
        /// </summary>
        private void body_positionChanged()
        {
            _position = body.position.ToVector3();
            _matrixScaleRotateTranslate = Matrix.CreateScale((float)body.radius) * Matrix.CreateTranslation(_position);

            if (body.parent != null)
            {
                orbitRenderer.focusPoint = body.parent.position.ToVector3();
            }

            control.Invalidate();
        }

        public void Draw()
        {
            // The body is drawn only while the camera is closer than 100 times the body's distance
            // to its parent. For a parentless body, float.MaxValue × 100 overflows to infinity, so
            // that body is always drawn.
            float cameraDistanceToBody = (_position - control.camera.position).Length();
            float bodyDistanceToParent;
            if (body.parent == null)
            {
                bodyDistanceToParent = float.MaxValue;
            }
            else
            {
                bodyDistanceToParent = (float)(body.position - body.parent.position).Length();
            }
            if (cameraDistanceToBody < bodyDistanceToParent * 100)
            {
                // A parentless body gets full ambient light and looks evenly lit rather than
                // shaded by the lamp at the origin. The value is reset on every draw because the
                // effect is shared by all bodies.
                if (body.parent == null)
                {
                    effect.Parameters["ambient_factor"].SetValue(1);
                }
                else
                {
                    effect.Parameters["ambient_factor"].SetValue(0.05f);
                }
                control.GraphicsDevice.VertexDeclaration = vertDecl;
                control.GraphicsDevice.Vertices[0].SetSource(vertBuf, 0, VertexPositionNormalTexture.SizeInBytes);
                control.GraphicsDevice.Indices = indexBuf;

                effect.Parameters["ViewIXf"].SetValue(control.camera.viewMatrix);

                // If the angular radius atan(radius / distance) is below fieldOfView / 200, the
                // sphere is scaled up to subtend that angle. For example, a field of view of 0.8
                // gives 0.004, and a body of radius 1 at distance 1000 has angular radius 0.001,
                // so it is drawn with radius tan(0.004) × 1000 ≈ 4.
                float heightPerCentHorizontal = control.camera.fieldOfView/200;
                float distance = (_position - control.camera.position).Length();
                if (heightPerCentHorizontal > Math.Atan(body.radius / distance))
                {
                    representativeSphereRadius = (float)Math.Tan(heightPerCentHorizontal) * distance;
                }
                else
                {
                    representativeSphereRadius = (float)body.radius;
                }
                _matrixScaleRotateTranslate = Matrix.CreateScale(representativeSphereRadius) * Matrix.CreateTranslation(_position);

                effect.Parameters["WorldXf"].SetValue(_matrixScaleRotateTranslate);
                effect.Parameters["WorldViewProj"].SetValue(_matrixScaleRotateTranslate * control.camera.viewMatrix * control.camera.projectionMatrix);

                effect.Begin();
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Begin();
                    for (int i = 0; i < numSegments / 2; i++)
                        control.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleStrip,
                            0, 0, vertBuf.SizeInBytes / VertexPositionNormalTexture.SizeInBytes, i * (numSegments + 1) * 2, numSegments * 2);
                    pass.End();
                }
                effect.End();

                if (orbitRenderer != null)
                {
                    orbitRenderer.Draw();
                }

                // Labels use a tighter limit than the sphere, 30 rather than 100 times the parent
                // distance, so a body can appear without its name. The anchor is projected one
                // radius below the centre along the camera's up vector and drawn only when its
                // depth lies between the near and far planes.
                if (cameraDistanceToBody < bodyDistanceToParent * 30)
                {
                    // draw labels
                    Vector3 label = control.GraphicsDevice.Viewport.Project(_position + this.control.camera.upVector * -representativeSphereRadius, this.control.camera.projectionMatrix, this.control.camera.viewMatrix, Matrix.Identity);
                    // no labels out of view clipping
                    if (label.Z > 0 && label.Z < 1.0f)
                    {
                        // SaveState restores the device state that the sprite batch changes, so
                        // later 3D drawing is unaffected. The label position is rounded to whole
                        // pixels.
                        labelSpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);
                        labelSpriteBatch.DrawString(labelSpriteFont, body.name, new Vector2((float)Math.Round(label.X, 0), (float)Math.Round(label.Y, 0)), Color.LightBlue);
                        labelSpriteBatch.End();
                    }
                }
            }
        }
    }
}
