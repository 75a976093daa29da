using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Orbiter_Navigator;
using Orbiter_Navigator.Communication;
using Orbiter_Navigator.Model;
using Orbiter_Navigator.VectorMath;
using Xunit;

namespace OrbiterNavigator.Tests
{
    public class OrbitTests
    {
        [Fact]
        public void orbitShapePutsPeriapsisWhereTheStateVectorPutsTrueAnomalyZero()
        {
            // Going by the speed check below, the first two arguments are the semi-major axis 7e6
            // and the eccentricity 0.1. At true anomaly zero the state vector must sit on
            // GetShape's periapsis, where vis-viva gives v = √(μ(1+e)/(a(1−e))) = √(3.986e14 × 1.1
            // / 6.3e6).
            KeplerOrbit orbit = new KeplerOrbit(7e6, 0.1, 0.5, 1.0, 2.5, 0);
            Vector3d pe, ap, an, dn, position, velocity;
            orbit.GetShape(0, out pe, out ap, out an, out dn);
            orbit.getStateVector(3.986e14, 0, out position, out velocity);
            Assert.True((pe - position).Length() < 1e-3);
            Assert.Equal(Math.Sqrt(3.986e14 * 1.1 / (7e6 * 0.9)), velocity.Length(), 6);

            // A circular orbit has the same speed √(μ/r) at every anomaly, so 0.5 checks as well
            // as zero would.
            new KeplerOrbit(7e6, 0, 0, 0, 0, 0).getStateVector(3.986e14, 0.5, out position, out velocity);
            Assert.Equal(Math.Sqrt(3.986e14 / 7e6), velocity.Length(), 6);
        }

        [Fact]
        public void openOrbitKeepsItsMeanAnomalyPastATurnAndBeforePeriapsis()
        {
            // A negative semi-major axis with e = 2 is a hyperbola, and the mean motion uses −a.
            // For H = 2.2, M = 2 sinh 2.2 − 2.2 ≈ 6.71, beyond a full turn of 2π, and H = −2.2
            // gives the mirrored time before periapsis. The expected position is x = −a(e − cosh
            // H), y = −a√(e²−1) sinh H, within a relative 1e-6.
            double mu = 3.986e14, a = -7e6, e = 2;
            KeplerOrbit orbit = new KeplerOrbit(a, e, 0, 0, 0, 0);
            double meanMotion = Math.Sqrt(mu / Math.Pow(-a, 3));
            foreach (double h in new[] { 2.2, -2.2 })
            {
                Vector3d position, velocity;
                orbit.getStateVectorAtTime(mu, (e * Math.Sinh(h) - h) / meanMotion, out position, out velocity);
                Vector3d expected = new Vector3d(-a * (e - Math.Cosh(h)), -a * Math.Sqrt(e * e - 1) * Math.Sinh(h), 0);
                Assert.True((position - expected).Length() < 1e-6 * expected.Length());
            }
        }

        [Fact]
        public void bodyTreePutsMoonAtItsPlanetPlusItsOwnOrbit()
        {
            CelBodyData data;
            // The system file is deserialized and post-processed before the body tree is built
            // from it.
            using (Stream stream = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "system.xml")))
                data = (CelBodyData)new XmlSerializer(typeof(CelBodyData)).Deserialize(stream);
            data.postDeserializationRecursive();
            CelBody sun = CelBody.createFromCelBodyData(data);
            CelBody earth = sun.getByName("Earth"), moon = sun.getByName("Moon");
            int moves = 0;
            // Counts positionChanged events; one recalculation must raise exactly one for the
            // Moon.
            moon.positionChanged += delegate { moves++; };
            double mjdSeconds = 60000 * 86400.0;

            sun.calcStateVectorRecursive(mjdSeconds);

            Vector3d relative, velocity;
            // The Moon's orbit is evaluated around Earth with μ = G × Earth's mass and with time
            // counted from the Moon's own orbit epoch. Added to Earth's position, it must give the
            // Moon's position within 1e-3.
            moon.orbit.getStateVectorAtTime(Constants.GravitationalConstant * earth.mass, mjdSeconds - moon.orbitEpoch, out relative, out velocity);
            Assert.Equal(1, moves);
            Assert.True((earth.position + relative - moon.position).Length() < 1e-3);
            Assert.InRange(earth.position.Length(), 1.47e11, 1.53e11);
            // isChildRecursive only looks downward, and a name the tree lacks gives null.
            Assert.True(sun.isChildRecursive(moon));
            Assert.False(moon.isChildRecursive(sun));
            Assert.Null(sun.getByName("Pluto"));
        }

        [Fact]
        public void vesselInCircularOrbitIsBackAtItsStartAfterOnePeriod()
        {
            using (TestSimulator simulator = new TestSimulator())
            {
                Controller controller = Controller.getInstance();
                try
                {
                    controller.connect("127.0.0.1", simulator.port);
                    // The period of a circular orbit at the starting radius is 2π√(r³/μ).
                    // Propagation runs 600 s past one period so that both check times fall inside
                    // the trajectory. The vessel epoch is in seconds, so dividing by 86400 gives
                    // MJD.
                    double mu = Constants.GravitationalConstant * controller.trajectoryReferenceBody.mass;
                    double radius = controller.vessel.initialPosition.Length();
                    double period = 2 * Math.PI * Math.Sqrt(radius * radius * radius / mu);
                    double epochMJD = controller.vessel.epoch / 86400;
                    controller.endMJD = epochMJD + (period + 600) / 86400;
                    TestSimulator.waitForTrajectory();

                    controller.calcPositionsMJD(epochMJD + period / 2 / 86400);
                    // Half a period on, the vessel is opposite its start, so its position plus the
                    // initial position nearly cancels. After a whole period it is back at the
                    // start, each check within 0.5% of the radius.
                    Assert.True((controller.trajectory.currentViewPosition + controller.vessel.initialPosition).Length() < 0.005 * radius);
                    controller.calcPositionsMJD(epochMJD + period / 86400);
                    Assert.True((controller.trajectory.currentViewPosition - controller.vessel.initialPosition).Length() < 0.005 * radius);
                }
                finally
                {
                    Controller.exit();
                }
            }
        }

        [Fact]
        public void viewTimeAtTheLastNodeGivesThePositionRelativeToTheReferenceBody()
        {
            // A hand-built trajectory of two nodes 60 s apart, whose reference body is given only
            // a mass.
            Trajectory trajectory = new Trajectory();
            trajectory.referenceBody = new CelBody { mass = 5.972e24 };
            trajectory.nodeList.Add(new TrajectoryNode(0, new Vector3d(1e11, 0, 0), new Vector3d(), new Vector3d(7e6, 0, 0), 7500, 100));
            trajectory.nodeList.Add(new TrajectoryNode(60, new Vector3d(1e11, 4e5, 0), new Vector3d(), new Vector3d(7e6, 4e5, 0), 7500, 100));

            // Asking for 90 s, past the last node at 60 s, must give that node's third vector
            // exactly, with no extrapolation.
            trajectory.setViewTimeMJDSeconds(90);

            Assert.Equal(new Vector3d(7e6, 4e5, 0), trajectory.currentViewPosition);
        }

        [Fact]
        public void linearAndQuadraticPropagationApplyTheBurnsThrust()
        {
            using (TestSimulator simulator = new TestSimulator())
            {
                Controller controller = Controller.getInstance();
                try
                {
                    controller.connect("127.0.0.1", simulator.port);
                    double epoch = controller.vessel.epoch;
                    // The end is 1200 s after the vessel epoch, and the burn goes in at 600 s,
                    // halfway.
                    controller.endMJD = (epoch + 1200) / 86400;
                    TestSimulator.waitForTrajectory();
                    foreach (TrajectoryCalculator.PropagationMethod method in new[] { TrajectoryCalculator.PropagationMethod.Linear, TrajectoryCalculator.PropagationMethod.Quadratic })
                    {
                        Trajectory trajectory = new Trajectory();
                        ManeuverList maneuvers = new ManeuverList();
                        // Each method gets its own trajectory, burn list and calculator, sharing
                        // the controller's system tree and vessel; recalculate runs before the
                        // burn exists.
                        TrajectoryCalculator calculator = new TrajectoryCalculator(method, trajectory, maneuvers);
                        calculator.systemTree = controller.systemTree;
                        calculator.vessel = controller.vessel;
                        calculator.recalculate(controller.endMJD * 86400);
                        Maneuver burn;
                        // Inserting the burn and setting its body and prograde 100 feed the
                        // calculator, and joining its thread waits for the result. The velocity
                        // gained across the burn's section must be 100 within ±1 for both methods.
                        maneuvers.insertManeuver(epoch + 600, out burn);
                        burn.referenceBody = controller.trajectoryReferenceBody;
                        burn.progradeDeltaV = 100;
                        TestSimulator.calculationThread(calculator).Join();

                        Trajectory.Section section = trajectory.maneuverSections.Single();
                        double gained = trajectory.nodeList[section.endIndex].refRelativeVelocity - trajectory.nodeList[section.startIndex].refRelativeVelocity;
                        Assert.InRange(gained, 99, 101);
                    }
                }
                finally
                {
                    Controller.exit();
                }
            }
        }

        [Fact]
        public void editingABurnAfterAClosestApproachKeepsThatApproach()
        {
            using (TestSimulator simulator = new TestSimulator())
            {
                Controller controller = Controller.getInstance();
                try
                {
                    controller.connect("127.0.0.1", simulator.port);
                    // A tenth of a day is 8640 s of trajectory; the single approach must lie at
                    // least 60 s before the end so that a burn fits after it.
                    controller.endMJD = controller.vessel.epoch / 86400 + 0.1;
                    TestSimulator.waitForTrajectory();
                    Trajectory.ClosestTargetApproach approach = controller.trajectory.closestTargetApproaches.Single();
                    double approachTime = approach.mjdSeconds;
                    Assert.True(approachTime + 60 < controller.endMJD * 86400);

                    // A prograde burn of 1 is appended 60 s after the approach. After
                    // recalculation, the approach must still be the Moon's at exactly the same
                    // time.
                    controller.calcPositionsMJD((approachTime + 60) / 86400);
                    controller.appendManeuverAtCurrentViewMJD().progradeDeltaV = 1;
                    TestSimulator.waitForTrajectory();

                    approach = controller.trajectory.closestTargetApproaches.Single();
                    Assert.Equal("Moon", approach.target.name);
                    Assert.Equal(approachTime, approach.mjdSeconds);
                }
                finally
                {
                    Controller.exit();
                }
            }
        }
    }

    public class BurnTests : IDisposable
    {
        /// <summary>
        /// xunit makes a new instance for each test and disposes it afterwards, so each test's
        /// controller is dropped at its end.
        /// </summary>
        public void Dispose()
        {
            Controller.exit();
        }

        /// <summary>
        /// Thrust over isp gives a fuel flow of 1 per second, so the fuel a burn uses equals its
        /// length in seconds.
        /// </summary>
        const double isp = 3000, thrust = 3000, emptyMass = 1000, fuel = 500;

        /// <summary>
        /// The vessel is set on the controller before the burns are made, and the assertions expect
        /// durations that follow these constants. Both burns ask for delta-v 300, the first at 100
        /// s and the second at 1000 s.
        /// </summary>
        static ManeuverList twoBurns(out Maneuver first, out Maneuver second)
        {
            TestSimulator.useThreadPoolContext();
            Controller.getInstance().vessel = new VesselData { emptyMass = emptyMass, fuelMass = fuel, mainEngineISP = isp, mainEngineThrust = thrust };
            ManeuverList list = new ManeuverList();
            list.insertManeuver(100, out first);
            list.insertManeuver(1000, out second);
            first.deltaV = 300;
            second.deltaV = 300;
            return list;
        }

        /// <summary>
        /// Rocket equation with isp used as the exhaust speed: t = isp·m/F·(1 − e^(−Δv/isp)). For m
        /// = 1500 and Δv = 300 this gives 1500 × (1 − e^(−0.1)) ≈ 142.7 s.
        /// </summary>
        static double burnTime(double mass, double deltaV)
        {
            return isp * mass / thrust * (1 - Math.Exp(-deltaV / isp));
        }

        [Fact]
        public void burnDurationFollowsTheRocketEquationAndTheNextBurnStartsWithTheFuelLeft()
        {
            Maneuver first, second;
            twoBurns(out first, out second);
            double firstTime = burnTime(emptyMass + fuel, 300);
            Assert.Equal(firstTime, first.duration, 6);
            // At 1 per second the first burn leaves about 500 − 142.7 = 357.3 of fuel, so the
            // second burn starts at mass 1357.3 and lasts about 129.2 s.
            double fuelLeft = fuel - thrust / isp * firstTime;
            Assert.Equal(fuelLeft, first.getFuelLeftAfterManeuver(), 6);
            Assert.Equal(burnTime(emptyMass + fuelLeft, 300), second.duration, 6);
        }

        [Fact]
        public void aBurnGivenOnlyItsTotalDeltaVOrItsDurationThrustsPrograde()
        {
            Maneuver first, second, third;
            ManeuverList list = twoBurns(out first, out second);
            list.insertManeuver(5000, out third);
            third.duration = 10;
            foreach (Maneuver burn in new[] { first, third })
                Assert.Equal(thrust / (emptyMass + burn.getFuelAtMjd(burn.mjdSecondsStart)), burn.getAccelerationAtMjd(burn.mjdSecondsStart).y, 9);
        }

        [Fact]
        public void movingTheSecondBurnUpMakesItTheHeadOfTheList()
        {
            Maneuver first, second;
            ManeuverList list = twoBurns(out first, out second);
            // Moving the second burn up makes it both the head of the list and the first in
            // enumeration order.
            list.moveManeuverUp(second);
            Assert.Same(second, list.first);
            Assert.Equal(new[] { second, first }, list.Cast<Maneuver>());
        }

        [Fact]
        public void updatedVesselFuelFlowsFromTheFirstBurnAhead()
        {
            Maneuver first, second;
            ManeuverList list = twoBurns(out first, out second);
            // Replacing the vessel data with 400 of fuel must reach the first burn's starting fuel
            // and, through that burn's leftover, the second's.
            list.updateVesselData(new VesselData { emptyMass = emptyMass, fuelMass = 400, mainEngineISP = isp, mainEngineThrust = thrust });
            Assert.Equal(400, first.getFuelAtMjd(first.mjdSecondsStart), 6);
            Assert.Equal(first.getFuelLeftAfterManeuver(), second.getFuelAtMjd(second.mjdSecondsStart), 6);
        }
    }
}
