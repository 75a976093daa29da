using System.Linq;
using Orbiter_Navigator;
using Orbiter_Navigator.Model;
using Xunit;

namespace OrbiterNavigator.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void connectBuildsSystemAndVesselAndSentBurnsComeBack()
        {
            using (TestSimulator simulator = new TestSimulator())
            {
                Controller controller = Controller.getInstance();
                try
                {
                    Assert.True(controller.connect("127.0.0.1", simulator.port));
                    Assert.Equal(new[] { "Sun", "Earth", "Mars", "Moon" }, controller.celBodies.Select(b => b.name));
                    Assert.Same(controller.systemTree.getByName("Earth"), controller.systemTree.getByName("Moon").parent);
                    Assert.Equal("Explorer", controller.vessel.name);
                    Assert.Equal("Earth", controller.trajectoryReferenceBody.name);
                    Assert.Equal("Moon", controller.targets.Single().name);

                    controller.endMJD = 60000.2;
                    TestSimulator.waitForTrajectory();
                    controller.calcPositionsMJD(60000.1);
                    Maneuver burn = controller.appendManeuverAtCurrentViewMJD();
                    burn.progradeDeltaV = 250;
                    Assert.True(controller.sendManeuvers());

                    Assert.True(controller.connect("127.0.0.1", simulator.port));
                    Maneuver back = controller.maneuvers.first;
                    Assert.Null(back.next);
                    Assert.Equal(250, back.deltaV, 6);
                    Assert.Equal(60000.1 * 86400, back.mjdSecondsStart, 3);
                    Assert.Equal("Earth", back.referenceBody.name);
                }
                finally
                {
                    Controller.exit();
                }
            }
        }

        [Fact]
        public void connectWhereNothingListensFailsAndLeavesNoBurnsOrTargets()
        {
            int port;
            using (TestSimulator simulator = new TestSimulator())
            {
                port = simulator.port;
                Controller controller = Controller.getInstance();
                Assert.True(controller.connect("127.0.0.1", port));
                controller.endMJD = 60000.2;
                TestSimulator.waitForTrajectory();
                controller.calcPositionsMJD(60000.1);
                controller.appendManeuverAtCurrentViewMJD();
            }
            try
            {
                Assert.False(Controller.getInstance().connect("127.0.0.1", port));
                Assert.True(Controller.getInstance().maneuvers.isEmpty());
                Assert.Empty(Controller.getInstance().targets);
            }
            finally
            {
                Controller.exit();
            }
        }
    }
}
