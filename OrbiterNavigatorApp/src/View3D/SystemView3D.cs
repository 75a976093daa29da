/*
 * Renders the simulated system in a WinForms-hosted XNA graphics control, using one
 * CelestialBodyRenderer per body plus a TrajectoryRenderer, with a time and focus overlay.
 * Initialize sets blending, loads content and subscribes to the Controller's initialised event.
 * Until that event builds the renderers, loaded stays false and Draw only clears the screen. Mouse
 * input steers the shared Camera, with Invalidate requesting a redraw, and left clicks pick an
 * IFocusable by casting a ray into the scene.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using WinFormsGraphicsDevice;
using Orbiter_Navigator.Model;
using Orbiter_Navigator.ViewForms;
using Orbiter_Navigator.Communication;

namespace Orbiter_Navigator.View3D
{
    /// <summary>
    /// Control for showing the complete simulated system
    /// </summary>
    public class SystemView3D : GraphicsDeviceControl
    {
        /// <summary>
        /// Pointer position from the previous move event, used to turn drags into rotation deltas.
        /// </summary>
        protected int oldMouseX;
        protected int oldMouseY;
        protected ContentManager _content;
        private SpriteBatch infoSpriteBatch;
        private SpriteFont infoSpriteFont;
        /// <summary>
        /// Set once renderers exist. Click picking, maneuver forwarding and drawing wait for it.
        /// </summary>
        private bool loaded;

        /// <summary>
        /// Set on mouse down and cleared on mouse up. They choose which camera motion a move event
        /// applies.
        /// </summary>
        protected bool rightButtonPressed = false;
        protected bool leftButtonPressed = false;

        protected List<CelestialBodyRenderer> celBodyRenderers = new List<CelestialBodyRenderer>();
        protected TrajectoryRenderer trajectoryRenderer;

        protected Camera _camera = new Camera();
        public Camera camera { get { return _camera; } }

        public ContentManager content
        {
            get { return _content; }
        }

        protected override void Initialize()
        {
            // Standard alpha blending: colour is weighted by source alpha, the destination by its
            // inverse, and the two are summed.
            GraphicsDevice.RenderState.SourceBlend = Blend.SourceAlpha;
            GraphicsDevice.RenderState.AlphaSourceBlend = Blend.One;
            GraphicsDevice.RenderState.DestinationBlend = Blend.InverseSourceAlpha;
            GraphicsDevice.RenderState.AlphaDestinationBlend = Blend.InverseSourceAlpha;
            GraphicsDevice.RenderState.BlendFunction = BlendFunction.Add;
            _content = new ContentManager(Services);
            // Content is looked up in a Content folder next to the executing assembly, not in the
            // working directory.
            _content.RootDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Content");
            infoSpriteBatch = new SpriteBatch(GraphicsDevice);
            infoSpriteFont = _content.Load<SpriteFont>("SystemViewInfo");
            // Renderers are built only when the Controller reports initialisation, through
            // Controller_systemTreeReloaded.
            Controller.getInstance().initialisedEvent += new Controller.InitialisedHandler(Controller_systemTreeReloaded);
            _camera.position = new Vector3(0, 500000000f * 1000, 500000000f * 1000);
            _camera.lookAt = new Vector3(0, 0, 0);
            _camera.fieldOfView = MathHelper.ToRadians(30f);
            // Aspect ratio comes from the control size and is kept current in OnClientSizeChanged.
            _camera.aspectRatio = (float)Size.Width / Size.Height;
        }

        /// <summary>
        /// The complete CelBody tree has been reloaded, update our rendering accordingly
        /// </summary>
        public void Controller_systemTreeReloaded()
        {
            CelestialBodyRenderer n;
            Controller ci = Controller.getInstance();
            // Previous renderers are dropped, and new ones are built in the Controller's body
            // order, which is also the click-picking order.
            celBodyRenderers.Clear();
            foreach (CelBody celBody in ci.celBodies)
            {
                n = new CelestialBodyRenderer(this, celBody);
                if (ci.trajectory.referenceBody == celBody)
                {
                    camera.focus = n;
                    // new Vector3(float) fills all three axes, so the camera sits five times the
                    // length of the vessel's initial position out along each axis. Example: a
                    // length of 7000 gives an offset of (35000, 35000, 35000).
                    camera.position = celBody.position.ToVector3() + new Vector3((float)ci.vessel.initialPosition.Length() * 5);
                }
                celBodyRenderers.Add(n);
            }
            trajectoryRenderer = new TrajectoryRenderer(this, ci.trajectory);
            loaded = true;
            Invalidate();
        }

        public void maneuverSelected(Maneuver maneuver)
        {
            if (loaded)
            {
                // Before loading there is no trajectory renderer, so only a repaint happens.
                trajectoryRenderer.maneuverSelected(maneuver);
            }
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                rightButtonPressed = true;
            }
            if (e.Button == MouseButtons.Left)
            {
                leftButtonPressed = true;
            }
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (loaded && e.Button == MouseButtons.Left)
            {
                // Get the point at the near plane representing where we clicked
                Vector3 nearPlane = GraphicsDevice.Viewport.Unproject(new Vector3(e.X, e.Y, 0), camera.projectionMatrix, camera.viewMatrix, Matrix.Identity);
                Vector3 cursorDirection = Vector3.Normalize(nearPlane - camera.position);

                // Create a ray from the cursor into the 3d world
                Ray cursorRay = new Ray(camera.position, cursorDirection);

                IFocusable intersectedObject = null;

                // First test the trajectory renderer because it is in front of CelBodies
                // If no hit on the trajectory is found, test whether we hit a CelBody
                if ((intersectedObject = trajectoryRenderer.Intersects(cursorRay)) == null)
                {
                    foreach (CelestialBodyRenderer planetRenderer in celBodyRenderers)
                    {
                        intersectedObject = planetRenderer.Intersects(cursorRay);
                        if (intersectedObject != null) break;
                    }
                }

                // Hopefully we got somewhere
                camera.focus = intersectedObject;
                // A miss leaves camera.focus null, so clicking empty space clears the focus.
                // Focus() also gives the control keyboard focus.
                Focus();
                Invalidate();
            }
            base.OnMouseClick(e);
        }

        internal void FocusTarget(CelBody target)
        {
            // Relies on trajectoryRenderer, which exists only after the first reload.
            camera.focus = trajectoryRenderer.GetClosestApproachRenderer(target);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                rightButtonPressed = false;
            }
            if (e.Button == MouseButtons.Left)
            {
                leftButtonPressed = false;
            }
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (rightButtonPressed)
            {
                // Right drag orbits around the look-at point, and a 500-pixel drag passes 1.0. The
                // horizontal sign is reversed compared with the left-drag case.
                camera.rotateAroundLookAt((oldMouseX - e.X)/500f, (e.Y - oldMouseY)/500f);
                Invalidate();
            }
            else if (leftButtonPressed)
            {
                // Left drag rotates the camera itself, using the same scale.
                camera.rotate((e.X - oldMouseX) / 500f, (e.Y - oldMouseY) / 500f);
                Invalidate();
            }
            // Stored on every move, pressed or not, so a drag's first delta starts from the last
            // pointer position.
            oldMouseX = e.X;
            oldMouseY = e.Y;
            base.OnMouseMove(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One standard wheel notch, a Delta of 120, passes 0.24.
            camera.moveTowardsLookAt(e.Delta / 500f);
            Invalidate();
            base.OnMouseWheel(e);
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            // Returns to the default view set in Initialize and drops the focus.
            _camera.lookAt = Vector3.Zero;
            _camera.position = new Vector3(0, 500000000f * 1000, 500000000f * 1000);
            _camera.focus = null;
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            camera.aspectRatio = (float)Size.Width / Size.Height;
        }

        protected override void Draw()
        {
            // Cleared every frame. Scene content and overlay are drawn only once loaded.
            GraphicsDevice.Clear(Color.Black);

            if (loaded)
            {
                // Camera matrices are refreshed before any renderer draws.
                camera.update();

                foreach (CelestialBodyRenderer cbr in celBodyRenderers)
                {
                    cbr.Draw();
                }
                if (trajectoryRenderer != null)
                {
                    trajectoryRenderer.Draw();
                }

                // Requires the control's direct parent to be a MainForm; otherwise the cast
                // throws.
                MainForm mf = (MainForm)Parent;
                DateTime dt = mf.dtCurrent;
                double mjd = mf.mjdCurrent;
                // SaveState restores the device render state on End, so the blend settings from
                // Initialize survive the overlay.
                infoSpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);
                // The overlay is right-aligned, with labels 150 pixels and values 120 pixels from
                // the right edge. Rows are one font line apart: UT, MJD, then focus.
                infoSpriteBatch.DrawString(infoSpriteFont, "UT", new Vector2(ClientRectangle.Width - 150, 0), Color.Goldenrod);
                infoSpriteBatch.DrawString(infoSpriteFont, dt.ToLongTimeString()+" "+dt.ToShortDateString(), new Vector2(ClientRectangle.Width - 120, 0), Color.Goldenrod);
                infoSpriteBatch.DrawString(infoSpriteFont, "MJD", new Vector2(ClientRectangle.Width - 150, infoSpriteFont.LineSpacing), Color.Goldenrod);
                // Invariant culture keeps a dot as the decimal separator, and F4 gives four
                // decimals.
                infoSpriteBatch.DrawString(infoSpriteFont, mjd.ToString("F4", CultureInfo.InvariantCulture), new Vector2(ClientRectangle.Width - 120, infoSpriteFont.LineSpacing), Color.Goldenrod);

                if (camera.focus != null)
                {
                    infoSpriteBatch.DrawString(infoSpriteFont, "Focus " + camera.focus.name, new Vector2(ClientRectangle.Width - 150, infoSpriteFont.LineSpacing * 2), Color.Goldenrod);
                }

                infoSpriteBatch.End();
            }
        }

        internal void FocusManeuver(int maneuverIndex)
        {
            // maneuverIndex is passed straight to the trajectory renderer. The same loaded
            // precondition as FocusTarget applies.
            camera.focus = trajectoryRenderer.GetManeuverSection(maneuverIndex);
            Invalidate();
        }
    }
}
