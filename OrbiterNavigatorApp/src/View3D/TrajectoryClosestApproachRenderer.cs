/*
 * Marks a trajectory's closest approach to a target body with a sphere at the target, a dashed
 * orange line from the trajectory point to the target, and a block of text giving distance, time,
 * inclination and relative velocity. Positions are kept relative to a reference body: the sphere
 * sits at the target plus the reference position, and the line is shifted by the same amount
 * through the effect's world matrix. update copies a closest-approach record into the property
 * setters. Those setters preformat the display strings and rebuild the line's vertex buffer, so
 * draw only issues draw calls and prints cached text.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Orbiter_Navigator.Model;

namespace Orbiter_Navigator.View3D
{
    class TrajectoryClosestApproachRenderer : IFocusable
    {
        private SphereRenderer bodySphereRenderer;
        private SystemView3D control;
        /// <summary>
        /// The font and BasicEffect are shared by all instances and reloaded when an instance is
        /// created for another graphics device. The vertex buffer and declaration belong to each
        /// instance.
        /// </summary>
        protected static SpriteFont infoSpriteFont = null;

        private VertexPositionColor[] vertices;
        private VertexDeclaration vertDecl;
        private VertexBuffer vertBuf;

        static BasicEffect effect;

        private Vector3 _trajectoryNodePosition;
        private Vector3 _bodyPosition;
        private Vector3 _referenceBodyPosition;

        public Vector3 position
        {
            // This is the sphere's scene position, which is the target's relative position plus
            // the reference body's position once both setters have run.
            set { bodySphereRenderer.position = value; }
            get { return bodySphereRenderer.position; }
        }

        /// <summary>
        /// Picks by the sphere renderer's renderSize. Returns this renderer on a hit and null on a
        /// miss.
        /// </summary>
        public IFocusable Intersects(Ray ray)
        {
            if (ray.Intersects(new BoundingSphere(position, bodySphereRenderer.renderSize)).HasValue)
                return this;
            else
                return null;
        }

        public string name
        {
            get
            {
                return _body.name + " approach";
            }
        }

        public Vector3 trajectoryNodePosition
        {
            set
            {
                _trajectoryNodePosition = value;
                setClosestPointLine();
            }
        }

        /// <summary>
        /// Sets the target end of the line. It moves the sphere to target plus reference position
        /// and rebuilds the line from the last trajectory node position.
        /// </summary>
        public Vector3 bodyPosition
        {
            set
            {
                _bodyPosition = value;
                bodySphereRenderer.position = _bodyPosition + _referenceBodyPosition;
                setClosestPointLine();
            }
            get { return _bodyPosition; }
        }
        public Vector3 referenceBodyPosition
        {
            get { return _referenceBodyPosition; }
            // The line is not rebuilt here because it is stored relative to the reference body and
            // shifted by the world matrix in draw. Only the sphere moves.
            set
            {
                _referenceBodyPosition = value;
                bodySphereRenderer.position = _bodyPosition + _referenceBodyPosition;
            }
        }

        private double _distance;
        private string distanceStringPeR;
        private string distanceStringPeA;
        public double distance
        {
            // The PeR text shows the distance as given, and the PeA text shows the distance minus
            // the target's radius. For that reason _body must be set before this setter runs.
            set
            {
                _distance = value;
                distanceStringPeA = ValueFormatter.FormatDistance(value - _body.radius);
                distanceStringPeR = ValueFormatter.FormatDistance(value);
            }
        }

        private double _mjd;
        private string mjdString;
        private string utString;
        public double mjd
        {
            // The value is a Modified Julian Date in days. Subtracting 15018 turns it into an OLE
            // Automation date, so MJD 15018.5 becomes OA date 0.5, which is noon on the OA base
            // day. The MJD text uses invariant culture with four decimals, while the UT text uses
            // the current culture's time and date formats.
            set
            {
                _mjd = value;
                mjdString = value.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
                DateTime utc = DateTime.FromOADate(value - 15018.0);
                utString = utc.ToLongTimeString() + " " + utc.ToShortDateString();
            }
        }

        private double _inclination;
        private string inclinationString;
        public double inclination
        {
            set
            {
                _inclination = value;
                inclinationString = value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "°";
            }
        }
        private double _relVelocity;
        private string relVelocityString;
        public double relVelocity
        {
            set
            {
                _relVelocity = value;
                relVelocityString = ValueFormatter.FormatVelocity(value);
            }
        }

        protected SpriteBatch infoSpriteBatch;
        private CelBody _body;
        public CelBody body { get { return _body; } }

        /// <summary>
        /// Spreads the 20 vertices evenly from the trajectory node to the target with step =
        /// difference / 19, so vertex 0 is the node and vertex 19 is the target. Drawn as a line
        /// list, the vertices pair up as 0–1, 2–3 and so on, which leaves a gap after each of the
        /// 10 segments and gives a dashed look. The loop bound of 20 has to match vertices.Length.
        /// </summary>
        private void setClosestPointLine()
        {
            Vector3 pathposition = _trajectoryNodePosition;
            Vector3 step = (bodyPosition - _trajectoryNodePosition) / (vertices.Length -1);

            vertices[0].Position = pathposition;
            for (int n = 1; n < 20; n++)
            {
                pathposition = pathposition + step;
                vertices[n].Position = pathposition;
            }

            // A new buffer is created on every position change, because the vertex data changes
            // each time; the previous one is released.
            vertBuf.Dispose();
            vertBuf = new VertexBuffer(control.GraphicsDevice, VertexPositionColor.SizeInBytes * vertices.Length, BufferUsage.WriteOnly);
            vertBuf.SetData(vertices);
        }

        /// <summary>
        /// The buffer made here holds no data yet. Its purpose is to give the first
        /// setClosestPointLine call something to dispose.
        /// </summary>
        public TrajectoryClosestApproachRenderer(SystemView3D control)
        {
            this.control = control;
            bodySphereRenderer = new SphereRenderer(control);

            // setup line
            this.vertices = new VertexPositionColor[20];
            for (int i = 0; i < 20; i++)
            {
                vertices[i] = new VertexPositionColor(Vector3.Zero, Color.Orange);
            }
            vertDecl = new VertexDeclaration(control.GraphicsDevice, VertexPositionColor.VertexElements);
            vertBuf = new VertexBuffer(control.GraphicsDevice, VertexPositionColor.SizeInBytes * vertices.Length, BufferUsage.WriteOnly);

            if (effect != null && effect.GraphicsDevice != control.GraphicsDevice)
            {
                effect = null;
                infoSpriteFont = null;
            }
            if (effect == null)
            {
                effect = new BasicEffect(control.GraphicsDevice,null);
                effect.VertexColorEnabled = true;
            }

            // setup info sprite stuff
            infoSpriteBatch = new SpriteBatch(control.GraphicsDevice);
            if (infoSpriteFont == null)
            {
                infoSpriteFont = control.content.Load<SpriteFont>("ClosestApproachInfo");
            }
        }

        /// <summary>
        /// _body is assigned first because the distance setter and name both read it. Setting
        /// bodyPosition rebuilds the line using whatever trajectory node position was last set.
        /// mjdSeconds divided by seconds per day gives the date in days.
        /// </summary>
        internal void update(Trajectory.ClosestTargetApproach closestTargetApproach)
        {
            _body = closestTargetApproach.target;
            this.bodyPosition = closestTargetApproach.targetPosition.ToVector3();
            this.distance = closestTargetApproach.distance;
            this.mjd = closestTargetApproach.mjdSeconds / Constants.SecondsPerDay;
            this.inclination = closestTargetApproach.inclination;
            this.relVelocity = closestTargetApproach.relVelocity;

            // The sphere is sized to the target's true radius.
            this.bodySphereRenderer.size = (float)closestTargetApproach.target.radius;
        }

        public void draw()
        {
            // draw sphere
            bodySphereRenderer.draw();

            // draw line-path
            control.GraphicsDevice.VertexDeclaration = vertDecl;
            control.GraphicsDevice.Vertices[0].SetSource(vertBuf, 0, VertexPositionColor.SizeInBytes);
            effect.Projection = control.camera.projectionMatrix;
            effect.View = control.camera.viewMatrix;
            effect.World = Matrix.CreateTranslation(_referenceBodyPosition);

            effect.Begin();
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Begin();
                control.GraphicsDevice.DrawPrimitives(PrimitiveType.LineList, 0, vertices.Length / 2);
                pass.End();
            }
            effect.End();

            // draw noteworthy data
            Vector3 noteworthyPoint = control.GraphicsDevice.Viewport.Project(_trajectoryNodePosition + _referenceBodyPosition, this.control.camera.projectionMatrix, this.control.camera.viewMatrix, Matrix.Identity);
            // no labels out of view clipping
            if (noteworthyPoint.Z > 0 && noteworthyPoint.Z < 1.0f)
            {
                // The layout has a title line, then rows one LineSpacing apart, with labels at the
                // anchor's x and values 30 pixels to the right. The PeA value sits on a second row
                // under the Dist label. All positions are rounded to whole pixels.
                infoSpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);
                infoSpriteBatch.DrawString(infoSpriteFont, "closest approach " + _body.name, new Vector2((float)Math.Round(noteworthyPoint.X, 0), (float)Math.Round(noteworthyPoint.Y, 0)), Color.LightGoldenrodYellow);
                infoSpriteBatch.DrawString(infoSpriteFont, "Dist", new Vector2((float)Math.Round(noteworthyPoint.X, 0), (float)Math.Round(noteworthyPoint.Y + infoSpriteFont.LineSpacing, 0)), Color.LightGoldenrodYellow);
                infoSpriteBatch.DrawString(infoSpriteFont, distanceStringPeR + " (PeR)", new Vector2((float)Math.Round(noteworthyPoint.X, 0) + 30, (float)Math.Round(noteworthyPoint.Y + infoSpriteFont.LineSpacing, 0)), Color.LightGoldenrodYellow);
                infoSpriteBatch.DrawString(infoSpriteFont, distanceStringPeA + " (PeA)", new Vector2((float)Math.Round(noteworthyPoint.X, 0) + 30, (float)Math.Round(noteworthyPoint.Y + infoSpriteFont.LineSpacing * 2, 0)), Color.LightGoldenrodYellow);
                infoSpriteBatch.DrawString(infoSpriteFont, "MJD", new Vector2((float)Math.Round(noteworthyPoint.X, 0), (float)Math.Round(noteworthyPoint.Y + infoSpriteFont.LineSpacing * 3, 0)), Color.LightGoldenrodYellow);
                infoSpriteBatch.DrawString(infoSpriteFont, mjdString, new Vector2((float)Math.Round(noteworthyPoint.X, 0) + 30, (float)Math.Round(noteworthyPoint.Y + infoSpriteFont.LineSpacing * 3, 0)), Color.LightGoldenrodYellow);
                infoSpriteBatch.DrawString(infoSpriteFont, "UT", new Vector2((float)Math.Round(noteworthyPoint.X, 0), (float)Math.Round(noteworthyPoint.Y + infoSpriteFont.LineSpacing * 4, 0)), Color.LightGoldenrodYellow);
                infoSpriteBatch.DrawString(infoSpriteFont, utString, new Vector2((float)Math.Round(noteworthyPoint.X, 0) + 30, (float)Math.Round(noteworthyPoint.Y + infoSpriteFont.LineSpacing * 4, 0)), Color.LightGoldenrodYellow);
                infoSpriteBatch.DrawString(infoSpriteFont, "Inc", new Vector2((float)Math.Round(noteworthyPoint.X, 0), (float)Math.Round(noteworthyPoint.Y + infoSpriteFont.LineSpacing * 5, 0)), Color.LightGoldenrodYellow);
                infoSpriteBatch.DrawString(infoSpriteFont, inclinationString, new Vector2((float)Math.Round(noteworthyPoint.X, 0) + 30, (float)Math.Round(noteworthyPoint.Y + infoSpriteFont.LineSpacing * 5, 0)), Color.LightGoldenrodYellow);
                infoSpriteBatch.DrawString(infoSpriteFont, "Vel", new Vector2((float)Math.Round(noteworthyPoint.X, 0), (float)Math.Round(noteworthyPoint.Y + infoSpriteFont.LineSpacing * 6, 0)), Color.LightGoldenrodYellow);
                infoSpriteBatch.DrawString(infoSpriteFont, relVelocityString, new Vector2((float)Math.Round(noteworthyPoint.X, 0) + 30, (float)Math.Round(noteworthyPoint.Y + infoSpriteFont.LineSpacing * 6, 0)), Color.LightGoldenrodYellow);
                infoSpriteBatch.End();
            }
        }
    }
}
