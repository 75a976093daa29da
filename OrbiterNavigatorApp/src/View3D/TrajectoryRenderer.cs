/*
 * Draws a vessel's predicted trajectory in the 3D system view, with a marker and text readout for
 * the vessel and markers for closest approaches to targets. The trajectory's change event drives
 * everything. A path change rebuilds the coast pieces, resizes and refreshes the maneuver pieces
 * and closest-approach markers, and moves the position subscription to the current reference body.
 * A current-position change stores the vessel position and formats its readouts. Positions are
 * kept relative to the reference body and offset by its last reported position; Draw sets the
 * marker size that Intersects later reuses for picking.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics;

namespace Orbiter_Navigator.View3D
{
    /// <summary>
    /// Is picked as the vessel itself and passes other ray hits on to its closest-approach markers.
    /// </summary>
    public class TrajectoryRenderer : IFocusable
    {
        /// <summary>
        /// Coast pieces between maneuvers; every path change discards and recreates them.
        /// </summary>
        private List<TrajectorySectionRenderer> sectionRenderers = new List<TrajectorySectionRenderer>();
        /// <summary>
        /// One renderer per maneuver section, matched by index; the list is resized rather than
        /// rebuilt, so the same objects survive a path change.
        /// </summary>
        private List<TrajectorySectionRenderer> maneuverSectionRenderers = new List<TrajectorySectionRenderer>();

        private BasicEffect effect;
        private VertexBuffer vertBufVessel;
        private IndexBuffer indexBufVessel;
        private VertexDeclaration vertDeclVessel;
        /// <summary>
        /// Supplies the graphics device, camera and content loader, and is repainted through
        /// Invalidate after every trajectory change.
        /// </summary>
        private SystemView3D control;

        private Orbiter_Navigator.Model.Trajectory trajectory;

        /// <summary>
        /// Absolute position, found by adding the reference body's last reported position to the
        /// body-relative vessel position.
        /// </summary>
        public Vector3 position
        {
            get { return _position + refBodyPosition; }
        }
        /// <summary>
        /// The three readouts are formatted when the current position changes, so Draw only prints
        /// stored strings.
        /// </summary>
        private string _currentVesselVelocity;
        private string _currentVesselFuelLeft;
        private string _currentVesselOrbitalEnergyPUM;
        /// <summary>
        /// Last position reported by the reference body; stays zero until the path handler has read
        /// a body.
        /// </summary>
        private Vector3 refBodyPosition = Vector3.Zero;
        private string vesselName;
        /// <summary>
        /// Marker radius in world units, set on each Draw from the camera distance; Intersects uses
        /// the value from the last frame, which is zero before the first Draw.
        /// </summary>
        private float vesselShapeSize;

        /// <summary>
        /// Holds one marker per entry of the trajectory's closest-approach list, at the same index.
        /// </summary>
        private List<TrajectoryClosestApproachRenderer> closestPointRenderers = new List<TrajectoryClosestApproachRenderer>();

        /// <summary>
        /// Kept in a field so the same delegate instance can be removed from the old body with -=
        /// when the reference body changes.
        /// </summary>
        private Model.CelBody.PositionChanged referenceBodyPositionChangedDelegate;
        /// <summary>
        /// Body whose positionChanged event currently holds the delegate above.
        /// </summary>
        private Model.CelBody trajectoryReferenceBody;

        /// <summary>
        /// Remembered so a rebuilt path can mark the matching maneuver section as selected again.
        /// </summary>
        private Model.Maneuver selectedManeuver = null;

        #region infoText
        protected SpriteBatch infoSpriteBatch;
        protected SpriteFont infoSpriteFont;
        #endregion

        /// <summary>
        /// The vessel sphere is tested first and wins over markers; closest-approach markers follow
        /// in list order, and the first hit is returned, or null when nothing is hit.
        /// </summary>
        public IFocusable Intersects(Ray ray)
        {
            // Test my vessel shape
            if (this.trajectory.currentViewPosition != null)
            {
                // The sphere's radius is the on-screen marker size, so the clickable area follows
                // the drawn size at any zoom.
                if ((ray.Intersects(new BoundingSphere(_position + this.refBodyPosition, vesselShapeSize))).HasValue)
                    return this;
            }


            IFocusable result;
            foreach (TrajectoryClosestApproachRenderer ca in closestPointRenderers)
            {
                if ((result = ca.Intersects(ray)) != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Fixed label for this focusable object, whatever the vessel is called.
        /// </summary>
        public string name
        {
            get { return "Ship"; }
        }

        #region initialization

        public TrajectoryRenderer(SystemView3D control, Orbiter_Navigator.Model.Trajectory trajectory)
        {
            this.control = control;
            this.trajectory = trajectory;
            trajectory.changed += new Model.Trajectory.Changed(trajectory_changed);
            // Must exist before the path handler runs below, because that handler subscribes this
            // instance to the reference body.
            referenceBodyPositionChangedDelegate = new Model.CelBody.PositionChanged(referenceBody_positionChanged);
            // Runs the path handler once so the sections and markers exist before the first
            // repaint; it subscribes the delegate above to the reference body.
            trajectory_changed(Model.Trajectory.ChangedData.TRAJECTORY_PATH);
            // Created before the renderer can draw; the path handler above needs none of these
            // graphics objects.
            vertDeclVessel = new VertexDeclaration(control.GraphicsDevice, VertexPositionColor.VertexElements);
            effect = new BasicEffect(control.GraphicsDevice, null);
            this.effect.VertexColorEnabled = true;
            CreateVesselRepresentation(control.GraphicsDevice);
            // Holds the same body the path handler stored when there was a shape; if the shape was
            // null the handler skipped that step, so this records the body without subscribing to
            // it.
            this.trajectoryReferenceBody = trajectory.referenceBody;

            infoSpriteBatch = new SpriteBatch(control.GraphicsDevice);
            infoSpriteFont = control.content.Load<SpriteFont>("ClosestApproachInfo");
        }
        /// <summary>
        /// Builds a unit octahedron: vertices one unit out along each axis and eight triangles,
        /// four around the top apex and four around the bottom apex.
        /// </summary>
        private void CreateVesselRepresentation(GraphicsDevice device)
        {
            int size = 6;
            vertBufVessel = new VertexBuffer(device, size * VertexPositionColor.SizeInBytes, BufferUsage.WriteOnly);
            // Sized in bytes: 8 triangles times 3 indices gives 24 indices of 2 bytes each, so 4 *
            // 3 * 4 = 48.
            indexBufVessel = new IndexBuffer(device, 4 * 3 * 4, BufferUsage.WriteOnly, IndexElementSize.SixteenBits);

            // Create 6 vertices
            VertexPositionColor[] verts = new VertexPositionColor[size];
            verts[0] = new VertexPositionColor(Vector3.UnitY, Color.Yellow);
            verts[1] = new VertexPositionColor(Vector3.UnitZ, Color.Yellow);
            verts[2] = new VertexPositionColor(Vector3.UnitX, Color.Yellow);
            verts[3] = new VertexPositionColor(-Vector3.UnitZ, Color.Yellow);
            verts[4] = new VertexPositionColor(-Vector3.UnitX, Color.Yellow);
            verts[5] = new VertexPositionColor(-Vector3.UnitY, Color.Yellow);

            this.vertBufVessel.SetData(verts);

            short[] ind = {
                // Top part
                0, 1, 2,
                0, 2, 3,
                0, 3, 4,
                0, 4, 1,
                // Bottom part
                1, 5, 2,
                2, 5, 3,
                3, 5, 4,
                4, 5, 1,
                };

            indexBufVessel.SetData(ind);
        }
        #endregion

        #region event handling
        /// <summary>
        /// A null maneuver clears the flag on every maneuver section; otherwise only the sections
        /// whose maneuver matches are flagged.
        /// </summary>
        public void maneuverSelected(Orbiter_Navigator.Model.Maneuver maneuver)
        {
            foreach (TrajectorySectionRenderer tsr in this.maneuverSectionRenderers)
            {
                if (maneuver != null && tsr.maneuver == maneuver)
                {
                    tsr.selected = true;
                }
                else
                {
                    tsr.selected = false;
                }
            }
            this.selectedManeuver = maneuver;
        }

        /// <summary>
        /// Linear search returning the first marker for the given body, or null if none matches.
        /// </summary>
        internal TrajectoryClosestApproachRenderer GetClosestApproachRenderer(Model.CelBody target)
        {
            foreach (TrajectoryClosestApproachRenderer cp in this.closestPointRenderers)
            {
                if (cp.body == target)
                    return cp;
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Runs on each trajectory change and ends by invalidating the control, even for unhandled
        /// kinds, so the view is always repainted.
        /// </summary>
        private void trajectory_changed(Model.Trajectory.ChangedData changedData)
        {
                switch (changedData)
                {
                    case Model.Trajectory.ChangedData.TRAJECTORY_PATH:
                        // Update trajectory shapes
                        VectorMath.Vector3d[] shape = trajectory.getShape();

                        // Cleared even when the shape is null, which leaves no coast pieces while
                        // the maneuver pieces keep their last data.
                        sectionRenderers.Clear();

                        if (shape != null)
                        {
                            // Held while the section, node and approach lists are read so they are
                            // consistent with each other during the rebuild.
                            lock (trajectory)
                            {
                                int start = 0;

                                Trace.TraceInformation(trajectory.maneuverSections.Count.ToString());
                                Trace.TraceInformation(this.maneuverSectionRenderers.Count.ToString());

                                // Grows or trims the renderer list to match the section count;
                                // surplus renderers are removed from the end.
                                while (trajectory.maneuverSections.Count > this.maneuverSectionRenderers.Count)
                                {
                                    this.maneuverSectionRenderers.Add(new TrajectorySectionRenderer(control));
                                }

                                if (trajectory.maneuverSections.Count < this.maneuverSectionRenderers.Count)
                                {
                                    this.maneuverSectionRenderers.RemoveRange(trajectory.maneuverSections.Count, this.maneuverSectionRenderers.Count - trajectory.maneuverSections.Count);
                                }
                                int i = 0;
                                // Sections are walked in list order, and index ranges share their
                                // end points. For example, with 100 points and one maneuver over
                                // 30..45 this yields coast 0..30, maneuver 30..45 and coast
                                // 45..99. A section starting exactly where the previous one ended
                                // gets no coast piece before it.
                                foreach (Model.Trajectory.Section section in trajectory.maneuverSections)
                                {
                                    if (section.startIndex > start)
                                    {
                                        sectionRenderers.Add(new TrajectorySectionRenderer(shape, start, section.startIndex, null, trajectory.referenceBody, control));
                                    }
                                    this.maneuverSectionRenderers[i].update(shape, section.startIndex, section.endIndex, section.maneuver, trajectory.referenceBody);
                                    if (this.selectedManeuver == section.maneuver)
                                        this.maneuverSectionRenderers[i].selected = true;
                                    start = section.endIndex;
                                    i++;
                                }
                                // A trailing coast piece is added only if at least two points
                                // remain after the last section.
                                if (start < shape.Length - 1)
                                {
                                    sectionRenderers.Add(new TrajectorySectionRenderer(shape, start, shape.Length-1, null, trajectory.referenceBody, control));
                                }

                                if (this.trajectoryReferenceBody != null)
                                {
                                    // Drops the old subscription before adding the new one, so a
                                    // body that stays the same is not subscribed twice.
                                    this.trajectoryReferenceBody.positionChanged -= this.referenceBodyPositionChangedDelegate;
                                }
                                this.trajectoryReferenceBody = trajectory.referenceBody;
                                this.trajectoryReferenceBody.positionChanged += this.referenceBodyPositionChangedDelegate;
                                // Takes the new body's position now, not when it next moves.
                                referenceBody_positionChanged();

                                // Resizes the marker list to the approach count, trimming from the
                                // end or appending new markers.
                                if (closestPointRenderers.Count > trajectory.closestTargetApproaches.Count)
                                {
                                    closestPointRenderers.RemoveRange(trajectory.closestTargetApproaches.Count, closestPointRenderers.Count - trajectory.closestTargetApproaches.Count);
                                }
                                else if (closestPointRenderers.Count < trajectory.closestTargetApproaches.Count)
                                {
                                    for (int ii = closestPointRenderers.Count; ii < trajectory.closestTargetApproaches.Count; ii++)
                                    {
                                        closestPointRenderers.Add(new TrajectoryClosestApproachRenderer(control));
                                    }
                                }

                                for (int ii = 0; ii < trajectory.closestTargetApproaches.Count; ii++)
                                {
                                    TrajectoryClosestApproachRenderer car = closestPointRenderers[ii];
                                    car.update(trajectory.closestTargetApproaches[ii]);
                                    // The node position is set only for an index inside the node
                                    // list; otherwise the marker keeps the position it had before.
                                    if (trajectory.closestTargetApproaches[ii].nodeIndex < trajectory.nodeList.Count)
                                    {
                                        car.trajectoryNodePosition = trajectory.nodeList[trajectory.closestTargetApproaches[ii].nodeIndex].refRelativePosition.ToVector3();
                                    }
                                    // Needed because markers appended above were created after the
                                    // position refresh call, so they have not yet received the
                                    // body's position.
                                    car.referenceBodyPosition = trajectory.referenceBody.position.ToVector3();
                                }
                            }
                        }

                        // Read from the controller singleton on every path change, whether or not
                        // a shape existed.
                        this.vesselName = Controller.getInstance().vessel.name;
                         
                        break;
                    case Model.Trajectory.ChangedData.CURRENT_POSITION:
                        if (trajectory.currentViewPosition != null)
                        {
                            // Stored relative to the reference body; the position property and
                            // Draw add the body's position.
                            this._position = trajectory.currentViewPosition.ToVector3();
                            this._currentVesselVelocity = ValueFormatter.FormatVelocity(trajectory.currentRefRelVelocity);
                            this._currentVesselFuelLeft = ValueFormatter.FormatMass(trajectory.currentFuelLeft);
                            this._currentVesselOrbitalEnergyPUM = ValueFormatter.FormatEnergyPerUnitMass(trajectory.currentOrbitalEnergyPUM);
                        }
                        break;
                    default: break;
                }
                this.control.Invalidate();
        }

        /// <summary>
        /// Zero means no current position has been received yet, so Draw skips the vessel marker
        /// and labels.
        /// </summary>
        private Vector3 _position = Vector3.Zero;


        /// <summary>
        /// Copies the body's new position here and into every closest-approach marker so their
        /// drawn and picked positions move with the body.
        /// </summary>
        private void referenceBody_positionChanged()
        {
            refBodyPosition = this.trajectoryReferenceBody.position.ToVector3();
            foreach (TrajectoryClosestApproachRenderer car in closestPointRenderers)
            {
                car.referenceBodyPosition = refBodyPosition;
            }
        }

        /// <summary>
        /// Order is coast pieces, maneuver pieces, closest-approach markers, then the vessel marker
        /// and its text.
        /// </summary>
        public void Draw()
        {
            foreach (TrajectorySectionRenderer section in sectionRenderers)
            {
                section.Draw();
            }
            foreach (TrajectorySectionRenderer section in maneuverSectionRenderers)
            {
                section.Draw();
            }     
            foreach (TrajectoryClosestApproachRenderer cp in closestPointRenderers)
            {
                cp.draw();
            }
            if (_position != Vector3.Zero)
            {
                control.GraphicsDevice.VertexDeclaration = vertDeclVessel;
                control.GraphicsDevice.Vertices[0].SetSource(vertBufVessel, 0, VertexPositionColor.SizeInBytes);
                control.GraphicsDevice.Indices = indexBufVessel;

                // Keeps a constant angular size: the angle is the field of view divided by 150,
                // and the radius is tan(angle) times the distance. For example, a field of view of
                // 0.785 gives about 0.0052, so a vessel 1000 units away is drawn with a radius
                // near 5.2.
                float size = control.camera.fieldOfView / 150.0f;
                float distanceToVessel = (this.position - control.camera.position).Length();
                this.vesselShapeSize = (float)Math.Tan(size) * distanceToVessel;

                effect.Projection = control.camera.projectionMatrix;
                effect.View = control.camera.viewMatrix;
                // Scales the unit octahedron to the computed radius, then moves it to the absolute
                // vessel position.
                effect.World = Matrix.CreateScale(vesselShapeSize) * Matrix.CreateTranslation(this.position);
                effect.Begin();

                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Begin();
                    // Draws 8 triangles from the 6 vertices, starting at index 0.
                    control.GraphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 6, 0, 8);
                    pass.End();
                }
                effect.End();


                // The identity world matrix is used because the point passed in is already
                // absolute.
                Vector3 posinscreen = control.GraphicsDevice.Viewport.Project(_position + refBodyPosition, control.camera.projectionMatrix, control.camera.viewMatrix, Matrix.Identity);
                // check that it is in front of us entirely, where z = [0,1] (in camera space?)
                if (posinscreen.Z > 0.0f && posinscreen.Z < 1.0f)
                {
                    // Render the data text
                    infoSpriteBatch.Begin(SpriteBlendMode.Additive, SpriteSortMode.Deferred, SaveStateMode.SaveState);
                    // Vessel name at the projected point, rounded to whole pixels; the three rows
                    // below use one, two and three line spacings.
                    infoSpriteBatch.DrawString(infoSpriteFont, this.vesselName, new Vector2((float)Math.Round(posinscreen.X, 0), (float)Math.Round(posinscreen.Y, 0)), Color.Yellow);

                    infoSpriteBatch.DrawString(infoSpriteFont, "Vel", new Vector2((float)Math.Round(posinscreen.X, 0), (float)Math.Round(posinscreen.Y + infoSpriteFont.LineSpacing, 0)), Color.Yellow);
                    // Values sit 30 pixels right of their short labels.
                    infoSpriteBatch.DrawString(infoSpriteFont, this._currentVesselVelocity, new Vector2((float)Math.Round(posinscreen.X, 0) + 30, (float)Math.Round(posinscreen.Y + infoSpriteFont.LineSpacing, 0)), Color.Yellow);

                    infoSpriteBatch.DrawString(infoSpriteFont, "Fuel", new Vector2((float)Math.Round(posinscreen.X, 0), (float)Math.Round(posinscreen.Y + infoSpriteFont.LineSpacing * 2, 0)), Color.Yellow);
                    infoSpriteBatch.DrawString(infoSpriteFont, this._currentVesselFuelLeft, new Vector2((float)Math.Round(posinscreen.X, 0) + 30, (float)Math.Round(posinscreen.Y + infoSpriteFont.LineSpacing * 2, 0)), Color.Yellow);

                    infoSpriteBatch.DrawString(infoSpriteFont, "Eorb", new Vector2((float)Math.Round(posinscreen.X, 0), (float)Math.Round(posinscreen.Y + infoSpriteFont.LineSpacing * 3, 0)), Color.Yellow);
                    infoSpriteBatch.DrawString(infoSpriteFont, this._currentVesselOrbitalEnergyPUM, new Vector2((float)Math.Round(posinscreen.X, 0) + 30, (float)Math.Round(posinscreen.Y + infoSpriteFont.LineSpacing * 3, 0)), Color.Yellow);

                    // Saved state mode restores device state afterwards, so the 3D drawing of the
                    // next frame is not affected by sprite state.
                    infoSpriteBatch.End();
                }
            }
        }

        /// <summary>
        /// Returns the maneuver section renderer at the given index, or null when the index is past
        /// the end of the list.
        /// </summary>
        internal IFocusable GetManeuverSection(int maneuverIndex)
        {
            if (maneuverIndex < this.maneuverSectionRenderers.Count)
            {
                return this.maneuverSectionRenderers[maneuverIndex];
            }
            return null;
        }
    }
}
