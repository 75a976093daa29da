using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Orbiter_Navigator;
using Orbiter_Navigator.Communication;
using Orbiter_Navigator.Model;
using Orbiter_Navigator.View3D;
using Orbiter_Navigator.ViewForms;
using Xunit;

namespace OrbiterNavigator.Tests
{
    /// <summary>
    /// The jobs through the main window's own handlers, against the simulator stand-in.
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// Pumping after Show lets the window handle the messages that showing it queued, before
        /// any assertion reads its controls.
        /// </summary>
        static MainForm showForm()
        {
            MainForm form = new MainForm();
            form.Show();
            TestSimulator.pump();
            return form;
        }

        /// <summary>
        /// The dialog must turn up among the window's owned forms once the connect handler returns,
        /// and Single fails the test if there is none or more than one. The wait at the end returns
        /// at once if the controller has no calculation thread.
        /// </summary>
        static MainForm connect(int port)
        {
            MainForm form = showForm();
            form.connectButton_Click(null, EventArgs.Empty);
            ConnectDialog dialog = form.OwnedForms.OfType<ConnectDialog>().Single();
            dialog.hostTextBox.Text = "127.0.0.1";
            dialog.portUpDown.Value = port;
            dialog.okButton.PerformClick();
            TestSimulator.waitForTrajectory();
            return form;
        }

        /// <summary>
        /// Runs a job on a window connected to a fresh simulator stand-in, and closes it.
        /// </summary>
        static void withConnectedForm(Action<MainForm, TestSimulator> job)
        {
            using (TestSimulator simulator = new TestSimulator())
            {
                MainForm form = connect(simulator.port);
                try
                {
                    job(form, simulator);
                }
                finally
                {
                    form.Close();
                }
            }
        }

        /// <summary>
        /// Read through getInstance on every access rather than cached, since closing the window
        /// replaces the instance, as closingStopsTheCalculationAndDropsTheConnection checks.
        /// </summary>
        static Controller controller { get { return Controller.getInstance(); } }

        static CelBody body(string name) { return controller.systemTree.getByName(name); }

        /// <summary>
        /// Moves the view time, adds a burn there and sets its prograde component. The returned
        /// burn is the controller's entry at the list box's selected index, so this relies on the
        /// new burn being selected; if the list stays empty, null comes back. With the day running
        /// from MJD 60000 to 60001, a track bar value of 100 gives a start at MJD 60000.1.
        /// </summary>
        static Maneuver addBurn(MainForm form, int viewTime, decimal prograde)
        {
            form.viewTimeTrackBar.Value = viewTime;
            form.addManeuverButton_Click(null, EventArgs.Empty);
            form.progradeUpDown.Value = prograde;
            return form.maneuverListBox.Items.Count == 0 ? null : controller.maneuvers.Cast<Maneuver>().ElementAt(form.maneuverListBox.SelectedIndex);
        }

        [Fact]
        public void startShowsTheViewAndControlsThatWaitForAConnection()
        {
            // No window is open yet, so this is where the plain context can still be installed;
            // once a form exists, the helper leaves the context alone.
            TestSimulator.useThreadPoolContext();
            MainForm form = showForm();
            try
            {
                Assert.Same(form, form.systemView3D.Parent);
                Assert.Equal(DockStyle.Fill, form.systemView3D.Dock);
                Assert.True(form.connectButton.Enabled);
                Assert.False(form.addManeuverButton.Enabled);
                Assert.False(form.sendButton.Enabled);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void connectLoadsTheSystemAndPropagatesTheTrajectoryToADayAfterTheEpoch()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                // The reference choices list every body of the loaded system, with Earth
                // preselected and the Moon as the only initial target.
                Assert.Equal(new[] { "Sun", "Earth", "Mars", "Moon" }, form.referenceBodyComboBox.Items.Cast<string>());
                Assert.Equal("Earth", form.referenceBodyComboBox.SelectedItem);
                Assert.Equal("Moon", form.targetListBox.Items.Cast<string>().Single());
                // The end time defaults to one day after the vessel epoch at MJD 60000, and the
                // last node must reach 60001 × 86400 = 5184086400 s.
                Assert.Equal(60001, controller.endMJD);
                Assert.Equal(60000, form.mjdCurrent);
                Assert.True(form.addManeuverButton.Enabled);
                Assert.True(controller.trajectory.nodeList.Last().mjdSeconds >= 60001 * 86400.0);
            });
        }

        [Fact]
        public void refusedConnectionShowsAMessageAndKeepsTheWindowUsable()
        {
            int port;
            using (TestSimulator simulator = new TestSimulator())
                port = simulator.port;
            MainForm form = connect(port);
            try
            {
                Assert.StartsWith("Could not connect", form.statusLabel.Text);
                Assert.False(form.addManeuverButton.Enabled);
                Assert.True(form.connectButton.Enabled);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void updateFetchesTheChangedVessel()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                string vesselFile = Path.Combine(simulator.dataDirectory, "vessel.xml");
                // The vessel file is edited on disk so the next update reads new data. Fuel drops
                // from 30000 to 20000, and the epoch moves 3600 s later, which is 1/24 of a day,
                // hence MJD 60000 + 1/24 below.
                File.WriteAllText(vesselFile, File.ReadAllText(vesselFile)
                    .Replace("<fuelMass>30000</fuelMass>", "<fuelMass>20000</fuelMass>")
                    .Replace("<epoch>5184000000</epoch>", "<epoch>5184003600</epoch>"));

                form.updateButton_Click(null, EventArgs.Empty);

                Assert.Equal(20000, controller.vessel.fuelMass);
                Assert.Equal(60000 + 1 / 24.0, form.mjdCurrent, 9);
            });
        }

        [Fact]
        public void updateAfterTheSimulatorDroppedTheConnectionSaysSoAndKeepsTheVessel()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                // Deleting the system file makes the update fail, and the window must report the
                // lost connection while keeping the vessel and view time it already had.
                File.Delete(Path.Combine(simulator.dataDirectory, "system.xml"));

                form.updateButton_Click(null, EventArgs.Empty);

                Assert.Equal("Connection lost", form.statusLabel.Text);
                Assert.Equal("Explorer", controller.vessel.name);
                Assert.Equal(60000, form.mjdCurrent);
            });
        }

        [Fact]
        public void endTimePropagatesTheTrajectoryToIt()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                // Changing the end time starts a new calculation by itself, and the wait lets it
                // finish. The range allows the last node to pass 60000.5 × 86400 s by up to 600 s.
                form.endMjdUpDown.Value = 60000.5m;
                TestSimulator.waitForTrajectory();
                Assert.Equal(60000.5, controller.endMJD);
                Assert.InRange(controller.trajectory.nodeList.Last().mjdSeconds, 60000.5 * 86400, 60000.5 * 86400 + 600);
            });
        }

        [Fact]
        public void viewTimeMovesTheBodiesAndTheVessel()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                Vector3 earthAtEpoch = body("Earth").position.ToVector3();
                Vector3 vesselAtEpoch = controller.trajectory.currentViewPosition.ToVector3();
                // The renderer is built on the window's view and the controller's trajectory so
                // that its marker position can be compared after the view time moves.
                TrajectoryRenderer marker = new TrajectoryRenderer(form.systemView3D, controller.trajectory);

                // A value of 500 is half of the day from MJD 60000 to 60001, so the view time
                // becomes 60000.5 and the calendar time moves to the matching instant.
                form.viewTimeTrackBar.Value = 500;

                Assert.Equal(60000.5, form.mjdCurrent, 9);
                Assert.Equal(new DateTime(2023, 2, 25, 12, 0, 0), form.dtCurrent);
                Assert.NotEqual(earthAtEpoch, body("Earth").position.ToVector3());
                Assert.NotEqual(vesselAtEpoch, controller.trajectory.currentViewPosition.ToVector3());
                // The marker sits at Earth's position plus the vessel's view position, so that
                // view position is relative to Earth, the reference body preselected at connect.
                Assert.Equal(body("Earth").position.ToVector3() + controller.trajectory.currentViewPosition.ToVector3(), marker.position);
            });
        }

        [Fact]
        public void addedBurnTakesItsEditsAndTheTrajectoryFollows()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                // A burn at track bar value 100 with prograde 100; as the only component set, it
                // is also the total delta-v the window shows.
                Maneuver burn = addBurn(form, 100, 100);

                Assert.Equal("M1", form.maneuverListBox.SelectedItem);
                Assert.Equal(60000.1 * 86400, burn.mjdSecondsStart, 3);
                Assert.Equal(100, burn.progradeDeltaV);
                Assert.Equal(100m, form.totalDeltaVUpDown.Value);
                Assert.Equal((decimal)burn.duration, form.durationUpDown.Value);
                Assert.Equal("Earth", form.maneuverBodyComboBox.SelectedItem);
                // Picking Sun in the burn's body box must write straight to the burn's reference
                // body. The recalculation this triggers is awaited before the test checks that the
                // trajectory has one maneuver section, belonging to this burn.
                form.maneuverBodyComboBox.SelectedItem = "Sun";
                Assert.Same(body("Sun"), burn.referenceBody);
                TestSimulator.waitForTrajectory();
                Assert.Same(burn, controller.trajectory.maneuverSections.Single().maneuver);
            });
        }

        [Fact]
        public void deleteAndMoveUpChangeTheBurnList()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                Maneuver first = addBurn(form, 100, 10);
                Maneuver second = addBurn(form, 200, 10);
                // The later burn sorts after the first and stays selected, so index 1 is the one
                // moved up.
                Assert.Equal(1, form.maneuverListBox.SelectedIndex);

                // Moving up swaps the burns in the controller's list while the names stay M1 and
                // M2, so a name follows the place in the list, not the burn.
                form.upManeuverButton_Click(null, EventArgs.Empty);
                Assert.Equal(new[] { second, first }, controller.maneuvers.Cast<Maneuver>());
                Assert.Equal(new[] { "M1", "M2" }, form.maneuverListBox.Items.Cast<string>());

                // Delete removes the selected burn; the moved burn is still selected after moving
                // up, so only the first one remains.
                form.deleteManeuverButton_Click(null, EventArgs.Empty);
                Assert.Equal(new[] { first }, controller.maneuvers.Cast<Maneuver>());
            });
        }

        [Fact]
        public void targetsGetClosestApproachesAndCanBeFocused()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                // Adding Mars puts it after the Moon already in the target list, and the Moon's
                // approach stays first once approaches are recomputed.
                form.targetBodyComboBox.SelectedItem = "Mars";
                form.addTargetButton_Click(null, EventArgs.Empty);
                TestSimulator.waitForTrajectory();
                Assert.Equal(new[] { "Moon", "Mars" }, form.targetListBox.Items.Cast<string>());
                Assert.Equal("Moon", controller.trajectory.closestTargetApproaches.First().target.name);

                // Selecting a target moves the camera focus to an object named after that target's
                // approach. Removing then drops the selected Moon, leaving Mars as the only target
                // and the only approach.
                form.targetListBox.SelectedIndex = 0;
                Assert.Equal("Moon approach", form.systemView3D.camera.focus.name);

                form.removeTargetButton_Click(null, EventArgs.Empty);
                TestSimulator.waitForTrajectory();
                Assert.Equal(new[] { body("Mars") }, controller.targets);
                Assert.Equal("Mars", controller.trajectory.closestTargetApproaches.Single().target.name);
            });
        }

        [Fact]
        public void referenceBodyChangesTheTrajectoryFrame()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                // Switching the reference body to the Sun recomputes the trajectory in the Sun's
                // frame. The first node's distance from the reference body then falls within
                // Earth's distance from the Sun, about 1.47e11 to 1.53e11 m.
                form.referenceBodyComboBox.SelectedItem = "Sun";
                TestSimulator.waitForTrajectory();
                Assert.Same(body("Sun"), controller.trajectory.referenceBody);
                Assert.InRange(controller.trajectory.nodeList[0].refRelativePosition.Length(), 1.47e11, 1.53e11);
            });
        }

        [Fact]
        public void savedBurnsLoadBackAndABodyTheSystemLacksIsRefused()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                string file = Path.Combine(simulator.dataDirectory, "burns.xml");
                // Saves one burn, empties the list and loads the file back; the burn returns with
                // its total delta-v of 100 and its name M1.
                addBurn(form, 100, 100);
                form.saveManeuvers(file);
                form.deleteManeuverButton_Click(null, EventArgs.Empty);

                form.loadManeuvers(file);
                Assert.Equal(100, controller.maneuvers.first.deltaV, 6);
                Assert.Equal("M1", form.maneuverListBox.Items.Cast<string>().Single());

                // Renaming the burn's body in the file to one the system tree lacks makes the load
                // fail with a "Not loaded" status. The list is expected to be empty afterwards
                // rather than still holding the burn loaded before.
                File.WriteAllText(file, File.ReadAllText(file).Replace(">Earth<", ">Pluto<"));
                form.loadManeuvers(file);
                Assert.StartsWith("Not loaded", form.statusLabel.Text);
                Assert.True(controller.maneuvers.isEmpty());
            });
        }

        [Fact]
        public void sendHandsTheBurnsAndTargetsToTheSimulator()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                addBurn(form, 100, 50);
                form.sendButton_Click(null, EventArgs.Empty);
                Assert.Equal("Burns and targets sent", form.statusLabel.Text);
                form.Close();

                OrbiterConnector connector = new OrbiterConnector();
                connector.host = "127.0.0.1";
                connector.port = simulator.port;
                Assert.True(connector.connect());
                Assert.Equal(50, connector.getManeuverData().Single().deltaV, 6);
                Assert.Equal("Moon", connector.getTargetList().Single());
                connector.disconnect();
            });
        }

        [Fact]
        public void clickOnABodyFocusesItAndDoubleClickResetsTheCamera()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                // Refresh and pump let the view draw before Mars's world position is projected
                // through the camera's matrices to the screen pixel that the click goes to.
                View3DUnderTest view = new View3DUnderTest(form.systemView3D);
                form.systemView3D.Refresh();
                TestSimulator.pump();
                Vector3 mars = form.systemView3D.GraphicsDevice.Viewport.Project(body("Mars").position.ToVector3(),
                    view.camera.projectionMatrix, view.camera.viewMatrix, Matrix.Identity);

                view.call("OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(mars.X), (int)Math.Round(mars.Y), 0));
                Assert.Equal("Mars", view.camera.focus.name);

                // A double click clears the focus and puts the camera back at (0, 5e11, 5e11).
                view.call("OnDoubleClick", EventArgs.Empty);
                Assert.Null(view.camera.focus);
                Assert.Equal(new Vector3(0, 5e11f, 5e11f), view.camera.position);
            });
        }

        [Fact]
        public void closingStopsTheCalculationAndDropsTheConnection()
        {
            withConnectedForm(delegate(MainForm form, TestSimulator simulator)
            {
                // The instance is kept before closing, because getInstance returns a new one
                // afterwards. An end at MJD 60100, a hundred days out, starts a long calculation
                // that the close has to stop.
                Controller closed = controller;
                form.endMjdUpDown.Value = 60100;

                form.Close();

                Assert.False(TestSimulator.calculationThread(closed).IsAlive);
                Assert.False(closed.connected);
                Assert.NotSame(closed, controller);
            });
        }

        /// <summary>
        /// Calls the view's protected mouse handlers as Windows Forms does.
        /// </summary>
        class View3DUnderTest
        {
            /// <summary>
            /// Held as a Control so that call can reach the protected Control handlers on it.
            /// </summary>
            readonly Control view;

            public View3DUnderTest(Orbiter_Navigator.View3D.SystemView3D view)
            {
                this.view = view;
                camera = view.camera;
            }

            public readonly Orbiter_Navigator.View3D.Camera camera;

            /// <summary>
            /// Looks the handler up on Control by name; invoking it dispatches virtually, so the
            /// view's own override runs with the given event arguments.
            /// </summary>
            public void call(string handler, EventArgs e)
            {
                typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { e });
            }
        }
    }
}
