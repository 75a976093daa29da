using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Orbiter_Navigator.VectorMath;

namespace Orbiter_Navigator.Model
{
    /// <summary>
    /// The trajectory calculator calculates a trajectory to popultate a <see cref="Trajectory"/>
    /// object.
    /// </summary>
    class TrajectoryCalculator
    {
        public enum PropagationMethod
        {
            Linear,
            Quadratic,
            RungeKutta4
        }

        #region interpolation constants
        // Used in the interpolation (trajectory) calculations
        private const double maxAccelChangeFactor = 1.1;
        private const double interpolatorDeviationFactorLinear = 0.008;
        private const double interpolatorDeviationExponentLinear = -0.42;
        private const double interpolatorDeviationFactorQuadratic = 0.06;
        private const double interpolatorDeviationExponentQuadratic = -0.435;
        private const double interpolatorDeviationFactorRungeKutta4 = 0.06;
        private const double interpolatorDeviationExponentRungeKutta4 = -0.435;
        #endregion interpolation constants

        #region delegates and associated variables
        // Delegate to set the used interpolation method
        private delegate void InterpolatorFunction(Vector3d initialPosition, Vector3d initialVelocity,
            double mjd, double dt,
            out Vector3d newPosition, out Vector3d newVelocity);
        private InterpolatorFunction interpolatorFunc;
        private double interpolatorDeviationFactor;
        private double interpolatorDeviationExponent;
        #endregion

        #region references to objects
        private Trajectory trajectory;
        private ManeuverList maneuvers;
        /// <summary>
        /// The system tree of <see cref="CelBody"/>s as <see cref="CelBodyTrajectoryWrapper"/>s.
        /// </summary>
        private CelBodyTrajectoryWrapper _systemTree;
        /// <summary>
        /// The vessel to calculate the trajectory for.
        /// </summary>
        private VesselData _vessel;
        #endregion

        #region state calculation variables
        /// <summary>
        /// The position we're currently calculating for.
        /// </summary>
        private Vector3d currentCalcPosition;
        /// <summary>
        /// The velocity we're currently calculating for.
        /// </summary>
        private Vector3d currentCalcVelocity;
        /// <summary>
        /// The amount of fuel left at the current calculation point.
        /// </summary>
        private double currentFuel;
        /// <summary>
        /// The maneuver we're currently calculating a section for.
        /// </summary>
        private Maneuver currentManeuver;
        /// <summary>
        /// A reference to the <see cref="CelBodyTrajectoryWrapper"/> representing the
        /// <see cref="CelBody"/> that is the reference body of the current maneuver.
        /// </summary>
        private CelBodyTrajectoryWrapper curManeuverReferenceBodyWrapper;
        /// <summary>
        /// A list of all <see cref="CelBody"/>s that are influencing the trajectory at the current
        /// point.
        /// </summary>
        private LinkedList<CelBodyTrajectoryWrapper> influencingBodies = new LinkedList<CelBodyTrajectoryWrapper>();

        /// <summary>
        /// A reference to the wrapper operating the <see cref="CelBody"/> whose SOI we're in at the moment.
        /// </summary>
        private CelBodyTrajectoryWrapper curSOIBody;

        /// <summary>
        /// A cached sum of gravitational accelerations to avoid repeated calculation.
        /// </summary>
        private Vector3d accelerationSumCache;
        /// <summary>
        /// The time the cache was calculated for.
        /// </summary>
        private double mjdSecondsAccelerationCache;
        /// <summary>
        /// Avoid repeated calculations for the same position.
        /// </summary>
        private Vector3d positionAccelerationCache = new Vector3d();
        #endregion

        #region threading stuff
        private AutoResetEvent calculationCancelEvent = new AutoResetEvent(false);
        /// <summary>
        /// Asynchronous operation manager.
        /// </summary>
        private AsyncOperation asyncOp =
            AsyncOperationManager.CreateOperation(null);
        /// <summary>
        /// The time to calculate a trajectory from in MJD seconds.
        /// </summary>
        private double mjdSecondsStart;
        /// <summary>
        /// The time to calculate a trajectory to in MJD seconds.
        /// </summary>
        private double mjdSecondsEnd;
        /// <summary>
        /// The trajectory calculation thread.
        /// </summary>
        private Thread trajectoryCalculationThread;
        #endregion

        #region stuff for target point calculation
        /// <summary>
        /// The target currently calculated or going to be calculated now.
        /// </summary>
        private int currentTargetIndex = 0;
        /// <summary>
        /// A list of wrapped <see cref="CelBody"/>s that are the target bodies we're supposed to
        /// find the closest approaches for.
        /// </summary>
        private List<CelBodyTrajectoryWrapper> targets = new List<CelBodyTrajectoryWrapper>();
        /// <summary>
        /// A reference to the wrapper operating the CelBody used as reference for the trajectory,
        /// either as a getter or setter.
        /// </summary>
        private CelBodyTrajectoryWrapper trajectoryReferenceBody;
        #endregion

        public CelBody systemTree { set { _systemTree = CelBodyTrajectoryWrapper.wrapCelBodies(value); } }
        public VesselData vessel
        {
            set { _vessel = value; initialiseStateVectors(); }
        }

        /// <summary>
        /// Creates a trajectory calculator with the given interpolation method and associates it
        /// with the given trajectory.
        /// </summary>
        /// <param name="interpolator">
        /// Whether to use linear, quadratic or Runge-Kutta-4 interpolation.
        /// </param>
        /// <param name="trajectory">A reference to a valid <see cref="Trajectory"/> object.</param>
        /// <param name="maneuvers">A reference to a valid <see cref="ManeuverList"/>.</param>
        public TrajectoryCalculator(PropagationMethod interpolator, Trajectory trajectory,
                                    ManeuverList maneuvers)
        {
            this.trajectory = trajectory;
            this.maneuvers = maneuvers;
            maneuvers.maneuverChanged += new ManeuverList.ManeuverChanged(maneuvers_maneuverChanged);

            switch (interpolator)
            {
                case PropagationMethod.Linear:
                    interpolatorFunc = LinearInterpolator;
                    interpolatorDeviationExponent = interpolatorDeviationExponentLinear;
                    interpolatorDeviationFactor = interpolatorDeviationFactorLinear;
                    break;
                case PropagationMethod.Quadratic:
                    interpolatorFunc = QuadraticInterpolator;
                    interpolatorDeviationExponent = interpolatorDeviationExponentQuadratic;
                    interpolatorDeviationFactor = interpolatorDeviationFactorQuadratic;
                    break;
                case PropagationMethod.RungeKutta4:
                    interpolatorFunc = RungeKutta4Interpolator;
                    interpolatorDeviationExponent = interpolatorDeviationExponentRungeKutta4;
                    interpolatorDeviationFactor = interpolatorDeviationFactorRungeKutta4;
                    break;
            }
        }

        private void maneuvers_maneuverChanged(Maneuver maneuver)
        {
            double mjdSeconds;
            lock (trajectory)
            {
                // Start recalculating from the vessel epoch...
                if (maneuver == null)
                {
                    mjdSeconds = _vessel.epoch;
                }
                else
                {
                    mjdSeconds = maneuver.mjdSecondsStart;
                }
                // ...or the beginning of a maneuver node.
                if (maneuver != null)
                {
                    // This finds the recorded section for the changed maneuver. If that section's
                    // first node lies earlier than the maneuver's new start, recalculation starts
                    // from the earlier time so the old burn segment is replaced.
                    Trajectory.Section seek = trajectory.maneuverSections.Find(
                        delegate(Trajectory.Section section)
                        {
                            return maneuver == section.maneuver;
                        });
                    if (seek != null && trajectory.nodeList.Count > seek.startIndex &&
                        trajectory.nodeList[seek.startIndex].mjdSeconds < mjdSeconds)
                    {
                        mjdSeconds = trajectory.nodeList[seek.startIndex].mjdSeconds;
                    }
                }
            }

            // Recalculate.
            recalculate(mjdSeconds, Controller.getInstance().endMJD * Constants.SecondsPerDay);
        }

        private void initialiseStateVectors()
        {
            if (_systemTree != null && _vessel != null)
            {
                CelBodyTrajectoryWrapper celBody = _systemTree.getById(_vessel.celBodyId);
                // An unknown celBodyId falls back to the system root. The vessel's state is stored
                // relative to its body, so the body's absolute state is added.
                if (celBody == null)
                {
                    celBody = _systemTree;
                }
                currentCalcPosition = (Vector3d)_vessel.initialPosition.Clone() +
                    celBody.getPositionAtTime(_vessel.epoch);
                currentCalcVelocity = (Vector3d)_vessel.initialVelocity.Clone() +
                    celBody.getVelocityAtTime(_vessel.epoch);
                currentFuel = _vessel.fuelMass;
            }
        }

        /// <summary>
        /// Recalculates the trajectory.
        /// </summary>
        /// <param name="mjdSecondsEnd">
        /// The time until which the trajectory shall be recalculated.
        /// </param>
        internal void recalculate(double mjdSecondsEnd)
        {
            initialiseStateVectors();

            stopCalculation();

            trajectory.nodeList.Clear();

            // Full recalculation clears nodes first. The two-argument overload then seeds from the
            // vessel epoch because the list is empty.
            trajectoryReferenceBody = _systemTree.getByCelBody(Controller.getInstance().trajectoryReferenceBody);

            // Initiate full recalculation.
            recalculate(_vessel.epoch, mjdSecondsEnd);
        }

        /// <summary>
        /// Recalculates the trajectory.
        /// </summary>
        /// <param name="mjdSecondsStart">
        /// The start time of the recalculation.
        /// </param>
        /// <param name="mjdSecondsEnd">
        /// The time until which the trajectory shall be recalculated.
        /// </param>
        internal void recalculate(double mjdSecondsStart, double mjdSecondsEnd)
        {
            if (_vessel == null)
            {
                return;
            }

            stopCalculation();

            targets.Clear();
            foreach (CelBody body in Controller.getInstance().targets)
            {
                // The order of targets matters. updateClosestTargetPoints walks them sequentially,
                // and each target is only evaluated once the previous one has been passed.
                targets.Add(_systemTree.getByCelBody(body));
            }

            // Initiate recalculation.
            trajectoryCalculationThread = new Thread(
                new ThreadStart(recalculateThreadProc));
            this.mjdSecondsStart = mjdSecondsStart;
            this.mjdSecondsEnd = mjdSecondsEnd;
            trajectoryCalculationThread.Priority = ThreadPriority.Lowest;
            trajectoryCalculationThread.Start();
        }

        public void stopCalculation()
        {
            // Stop calculation if it is running.
            if (trajectoryCalculationThread != null && trajectoryCalculationThread.IsAlive)
            {
                calculationCancelEvent.Set();
                // This busy-waits until the worker thread exits, because the next run reuses the
                // shared state fields. It must not be called from the worker thread itself, or it
                // spins forever.
                while (trajectoryCalculationThread.IsAlive) {}
            }
        }

        /// <summary>
        /// Calculates the trajectory to mjdSecondsEnd and fills up the vessels trajectory object.
        /// </summary>
        /// <remarks>
        /// Uses two-stage calculation, how this works depends on the used propagation method.
        /// 1. Calculate acceleration at start and end, use interpolation to calculate velocity
        ///    and position.
        /// 2. Calculate acceleration at interpolated start and end and use that to get more
        ///    accurate trajectory points.
        /// </remarks>
        private void recalculateThreadProc()
        {
            bool nodeOnNextStep = false, lastNodePointReached = false;

            // Used to track the current maneuver node.
            currentManeuver = null;
            Trajectory.Section curManeuverSection = null;

            // Find the upcoming maneuverData item.
            Maneuver maneuver = null;

            List<TrajectoryNode> nodeList;
            // Every access to trajectory lists happens under lock(trajectory), because the UI
            // thread reads them when it receives the posted update.
            lock (trajectory)
            {
                trajectory.referenceBody = trajectoryReferenceBody.body;
                currentTargetIndex = 0;
                while (currentTargetIndex < trajectory.closestTargetApproaches.Count &&
                    trajectory.closestTargetApproaches[currentTargetIndex].mjdSeconds < mjdSecondsStart)
                {
                    currentTargetIndex++;
                }
                trajectory.closestTargetApproaches.RemoveRange(
                    currentTargetIndex, trajectory.closestTargetApproaches.Count - currentTargetIndex);

                // Clear the trajectory list from mjdSecondsStart on.
                nodeList = trajectory.nodeList;
                int lastValidNodeIndex = trajectory.findNodeIndexBeforeMJD(mjdSecondsStart);
                // This keeps the nodes up to and including the last one before mjdSecondsStart and
                // drops everything after it. The loop below resumes from the kept tail node.
                nodeList.RemoveRange(lastValidNodeIndex + 1, nodeList.Count - lastValidNodeIndex - 1);
                int firstInvalidMNSectionIndex = trajectory.maneuverSections.FindIndex(
                    delegate(Trajectory.Section section)
                    {
                        // Sections that start at or after the resume node are dropped. Their
                        // maneuver will be reopened during propagation.
                        return section.startIndex >= lastValidNodeIndex;
                    });
                if (firstInvalidMNSectionIndex >= 0)
                {
                    trajectory.maneuverSections.RemoveRange(firstInvalidMNSectionIndex,
                        trajectory.maneuverSections.Count - firstInvalidMNSectionIndex);
                }
            }

            // Start stopwatch to periodically update trajectory view while calculating.
            Stopwatch calculationTimer = new Stopwatch();
            calculationTimer.Start();

            // Incrementing time by deltaT for each calculation step.
            double mjdSeconds;
            // An empty list means a full recalculation. The first node is seeded from the vessel
            // epoch so that every later step has a predecessor.
            if (nodeList.Count == 0)
            {
                initialiseStateVectors();

                mjdSeconds = _vessel.epoch;

                // Initialise vector calculation variables with start values.
                lock (trajectory)
                {
                    nodeList.Add(new TrajectoryNode(mjdSeconds, currentCalcPosition, currentCalcVelocity,
                    currentCalcPosition - trajectoryReferenceBody.getPositionAtTime(mjdSeconds),
                    (currentCalcVelocity - trajectoryReferenceBody.getVelocityAtTime(mjdSeconds)).Length(),
                    currentFuel));
                }
            }
            else
            {
                // Initialise vector calculation variables with end values of previous run.
                mjdSeconds = nodeList[nodeList.Count - 1].mjdSeconds;
                currentCalcPosition = nodeList[nodeList.Count - 1].position;
                currentCalcVelocity = nodeList[nodeList.Count - 1].velocity;
                currentFuel = nodeList[nodeList.Count - 1].fuelLeft;
            }
            maneuver = maneuvers.getCurrentOrNextManeuver(mjdSeconds);
            // When the resume time is already inside a maneuver, the maneuver opens on the first
            // loop pass without any step clamp.
            if (maneuver != null && maneuver.mjdSecondsStart <= mjdSeconds)
            {
                nodeOnNextStep = true;
            }
            // WaitOne(0) polls without blocking. The AutoResetEvent clears itself when it is
            // consumed, so one Set cancels exactly one run.
            while (!calculationCancelEvent.WaitOne(0, false) && mjdSeconds < mjdSecondsEnd)
            {
                // If we are at the beginning of a maneuver, prepare for using maneuver acceleration.
                if (nodeOnNextStep)
                {
                    currentManeuver = maneuver;
                    curManeuverReferenceBodyWrapper = _systemTree.getByCelBody(currentManeuver.referenceBody);
                    curManeuverSection = new Trajectory.Section();
                    curManeuverSection.startIndex = nodeList.Count - 1;
                    curManeuverSection.maneuver = currentManeuver;
                    maneuver = null;
                    nodeOnNextStep = false;
                }
                // Same if we reached the end of a maneuver.
                if (lastNodePointReached)
                {
                    curManeuverSection.endIndex = nodeList.Count - 1;
                    lock (trajectory)
                    {
                        trajectory.maneuverSections.Add(curManeuverSection);
                    }
                    currentManeuver = null;
                    curManeuverReferenceBodyWrapper = null;
                    // Find new upcoming maneuver.
                    maneuver = maneuvers.getCurrentOrNextManeuver(mjdSeconds);
                    lastNodePointReached = false;
                }
                // Find SGIs.
                UpdateInfluencingBodies(mjdSeconds, currentCalcPosition);

                #region calculate deltaT
                // curSOIBody must already be set by UpdateInfluencingBodies on this or an earlier
                // pass. It is read here without a null check.
                double deltaT = calcDeltaTForTimestep(currentCalcPosition, currentCalcVelocity, mjdSeconds);

                // Find update call interval for the following calculations.
                double maxPropagationUpdateInterval = 1.0e80;
                foreach (CelBodyTrajectoryWrapper influencingBody in influencingBodies)
                {
                    Vector3d vesselRelativePosition = currentCalcPosition -
                        influencingBody.getPositionAtTime(mjdSeconds);
                    Vector3d vesselRelativeVelocity = currentCalcVelocity -
                        influencingBody.getVelocityAtTime(mjdSeconds);
                    double velPosDot = Vector3d.Dot(vesselRelativePosition, vesselRelativeVelocity);
                    double posSqr = vesselRelativePosition.LengthSquared();
                    double velSqr = vesselRelativeVelocity.LengthSquared();

                    double maxAccelChangeFac;
                    // The threshold applies only when the approach is fairly head-on: cos^2 of the
                    // angle between r and v must exceed 0.00122, which means the angle is more
                    // than about 88 degrees from perpendicular. Near-tangential motion keeps the
                    // growth factor.
                    if (velPosDot < 0 && velPosDot * velPosDot > 0.00122 * posSqr * velSqr)
                    {
                        // Vessel is moving towards the body, so we use the inverse maximum factor.
                        maxAccelChangeFac = 1 / maxAccelChangeFactor;
                    }
                    else
                    {
                        maxAccelChangeFac = maxAccelChangeFactor;
                    }

                    // chgInterval is the time offset to the point of closest approach along the
                    // current straight-line relative motion, taken with the opposite sign.
                    double chgInterval = velPosDot / velSqr;
                    // Solves |r + v*dt|^2 = k*|r|^2 for dt, where k is the allowed factor. The
                    // accepted step then keeps the squared distance to each influencing body
                    // within that factor before the step is capped.
                    double heightIntervalFactor = (1 - maxAccelChangeFac) * posSqr / velSqr;
                    double chgIntervalRadicand = chgInterval * chgInterval - heightIntervalFactor;
                    double chgDeltaT = 1.0e80;

                    // A negative radicand means the line never reaches the target distance. In
                    // that case the step is capped at the time of closest approach on the line.
                    if (chgIntervalRadicand < 0)
                    {
                        chgDeltaT = -velPosDot / velSqr;
                    }
                    else
                    {
                        double chgIntervalSqrt = Math.Sqrt(chgIntervalRadicand);
                        double dt1 = -chgInterval + chgIntervalSqrt;
                        double dt2 = -chgInterval - chgIntervalSqrt;
                        // If one root lies in the past, the future root (the larger one) is used.
                        // If both lie ahead, the earlier one is the first crossing.
                        if (dt1 < 0 || dt2 < 0)
                        {
                            chgDeltaT = Math.Max(dt1, dt2);
                        }
                        else
                        {
                            chgDeltaT = Math.Min(dt1, dt2);
                        }
                    }

                    // Non-positive candidates are ignored, so a body that is receding without
                    // limit never shortens the step. The cap begins at 1e80 so that any valid
                    // candidate replaces it.
                    if (chgDeltaT > 0 && chgDeltaT < maxPropagationUpdateInterval)
                    {
                        maxPropagationUpdateInterval = chgDeltaT;
                    }
                }
                if (deltaT > maxPropagationUpdateInterval)
                {
                    deltaT = maxPropagationUpdateInterval;
                }

                
                // Only calculate to the next node point.
                if (maneuver != null && maneuver.mjdSecondsStart <= mjdSeconds + deltaT)
                {
                    deltaT = maneuver.mjdSecondsStart - mjdSeconds;
                    nodeOnNextStep = true;
                }
                // Or to the node's end.
                if (currentManeuver != null && currentManeuver.mjdSecondsEnd <= mjdSeconds + deltaT)
                {
                    deltaT = currentManeuver.mjdSecondsEnd - mjdSeconds;
                    lastNodePointReached = true;
                }
                #endregion

                // Calculate state vectors.
                interpolatorFunc(currentCalcPosition, currentCalcVelocity,
                    mjdSeconds, deltaT,
                    out currentCalcPosition, out currentCalcVelocity);
                mjdSeconds += deltaT;
                // Outside a maneuver, fuel keeps its last value. Only burns consume it.
                if (currentManeuver != null)
                {
                    currentFuel = currentManeuver.getFuelAtMjd(mjdSeconds);
                }

                // write node to list.
                lock (trajectory)
                {
                    nodeList.Add(new TrajectoryNode(mjdSeconds, currentCalcPosition, currentCalcVelocity,
                        currentCalcPosition - trajectoryReferenceBody.getPositionAtTime(mjdSeconds),
                        (currentCalcVelocity - trajectoryReferenceBody.getVelocityAtTime(mjdSeconds)).Length(), currentFuel));
                    updateClosestTargetPoints(currentCalcPosition, mjdSeconds, nodeList.Count - 1);
                }

                // Trigger events every now and then while calculating.
                if (calculationTimer.ElapsedMilliseconds > 1000)
                {
                    asyncOp.Post(new SendOrPostCallback(TrajectoryUpdated), null);
                    calculationTimer.Stop();
                    calculationTimer.Reset();
                    calculationTimer.Start();
                }
            }
            // Post the maneuver end time if the calculation ended inside a maneuver node
            if (currentManeuver != null)
            {
                curManeuverSection.endIndex = nodeList.Count - 1;
                lock (trajectory)
                {
                    trajectory.maneuverSections.Add(curManeuverSection);
                }
            }

            // We're done. Mark the calculation as completed.
            asyncOp.Post(new SendOrPostCallback(TrajectoryUpdated), null);
        }

        /// <summary>
        /// This tracks the closest approach for the current target. It also tracks the following
        /// target when that target is a descendant of the current one.
        /// </summary>
        private void updateClosestTargetPoints(Vector3d currentCalcPosition, double mjdSeconds, int currentNodeIndex)
        {
            if (currentTargetIndex >= targets.Count)
            {
                return;
            }

            lock (trajectory)
            {
                CelBodyTrajectoryWrapper target = targets[currentTargetIndex];
                Trajectory.ClosestTargetApproach current;
                Trajectory.ClosestTargetApproach next = null;
                if (trajectory.closestTargetApproaches.Count <= currentTargetIndex)
                {
                    current = new Trajectory.ClosestTargetApproach(target.body);
                    trajectory.closestTargetApproaches.Add(current);
                    // The next target is tracked at the same time only if it lies within the
                    // current target's hierarchy, such as a moon of a target planet.
                    if (targets.Count >= currentTargetIndex + 2 &&
                        target.body.isChildRecursive(targets[currentTargetIndex + 1].body))
                    {
                        next = new Trajectory.ClosestTargetApproach(targets[currentTargetIndex + 1].body);
                        trajectory.closestTargetApproaches.Add(next);
                    }
                }
                else
                {
                    current = trajectory.closestTargetApproaches[currentTargetIndex];
                    if (trajectory.closestTargetApproaches.Count >= currentTargetIndex + 2)
                    {
                        next = trajectory.closestTargetApproaches[currentTargetIndex + 1];
                    }
                }
                Vector3d targetPos = target.getPositionAtTime(mjdSeconds);
                Vector3d vesselPos = currentCalcPosition - targetPos;
                double dist = vesselPos.Length();
                if (current.distance >= dist)
                {
                    Vector3d velocity = (currentCalcVelocity - target.getVelocityAtTime(mjdSeconds));
                    Vector3d normVector = Vector3d.Cross(vesselPos, velocity);
                    current.relVelocity = velocity.Length();
                    // The inclination is the angle in degrees between the relative orbit normal
                    // and +Z. A zero cross product makes Normalize and Acos produce NaN.
                    current.inclination = (180.0 / Math.PI) * Math.Acos(
                        Vector3d.Dot(Vector3d.UnitZ, Vector3d.Normalize(normVector)));
                    current.distance = dist;
                    current.mjdSeconds = mjdSeconds;
                    current.nodeIndex = currentNodeIndex;
                    current.targetPosition = targetPos - trajectoryReferenceBody.getPositionAtTime(mjdSeconds);
                    if (next != null)
                    {
                        // A new minimum for the parent resets the child's record, so the child's
                        // closest approach is always measured after the parent's latest closest
                        // point.
                        next.distance = Double.MaxValue;
                    }
                }
                if (next != null)
                {
                    targetPos = targets[currentTargetIndex + 1].getPositionAtTime(mjdSeconds);
                    vesselPos = currentCalcPosition - targetPos;
                    double nextDist = vesselPos.Length();
                    if (nextDist < next.distance)
                    {
                        Vector3d velocity = (currentCalcVelocity -
                            targets[currentTargetIndex + 1].getVelocityAtTime(mjdSeconds));
                        Vector3d normVector = Vector3d.Cross(vesselPos, velocity);
                        next.relVelocity = velocity.Length();
                        next.inclination = (180.0 / Math.PI) * Math.Acos(
                            Vector3d.Dot(Vector3d.UnitZ, Vector3d.Normalize(normVector)));
                        next.distance = nextDist;
                        next.mjdSeconds = mjdSeconds;
                        next.nodeIndex = currentNodeIndex;
                        next.targetPosition = targetPos - trajectoryReferenceBody.getPositionAtTime(mjdSeconds);
                    }
                    // Entering the child's SOI promotes the child to current target.
                    if (nextDist < next.target.soi)
                    {
                        next = null;
                        currentTargetIndex++;
                    }
                }
                // Switch to next target body if we are leaving the SOI.
                if (current.distance <= target.body.soi &&
                    dist > target.body.soi)
                {
                    currentTargetIndex++;
                }
            }
        }

        /// <summary>
        /// Called once the trajectory was updated.
        /// </summary>
        private void TrajectoryUpdated(object obj)
        {
            trajectory.OnTrajectoryUpdated();
        }

        /// <summary>
        /// Function to calculate a good time step size.
        /// </summary>
        /// <param name="position">The current position vector.</param>
        /// <param name="velocity">The current velocity vector.</param>
        /// <param name="mjdSeconds">The current MJD.</param>
        /// <returns>A suitable time step size for the interpolation.</returns>
        private double calcDeltaTForTimestep(Vector3d position, Vector3d velocity, double mjdSeconds)
        {
            // There could be multiple SOIs to check (e.g. Mercury on Venus trajectories), but
            // seeing as the vessel is usually next to one body at a time this dramatically
            // simplifies the calculation and makes it faster.
            Vector3d gravAccel = (position - curSOIBody.getPositionAtTime(mjdSeconds));
            double speedDiffSqr =
                (velocity - curSOIBody.getVelocityAtTime(mjdSeconds)).LengthSquared();
            double radiusSquared = gravAccel.LengthSquared();
            // The acceleration comes from Newton's law with G = 6.67259e-11, considering only the
            // SOI body. Its sign points toward the body.
            gravAccel *= (-Constants.GravitationalConstant * curSOIBody.body.mass / Math.Pow(radiusSquared, 1.5));
            Vector3d vesselAccel = gravAccel + getManeuverAcceleration(mjdSeconds, currentCalcPosition, currentCalcVelocity);
            double vesselAccelSqr = vesselAccel.LengthSquared();
            if (speedDiffSqr != 0 && vesselAccelSqr != 0)
            {
                // The step scales as a power of |a|^2/|v|^2 with a negative exponent, so a larger
                // acceleration gives a smaller step. The minimum step is 1 second.
                return Math.Max(1, interpolatorDeviationFactor *
                    Math.Pow(vesselAccelSqr / speedDiffSqr, interpolatorDeviationExponent));
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Finds all celestial bodies whose SGI the given position is in.
        /// </summary>
        /// <param name="mjdSeconds">The time to calculate the vector for.</param>
        /// <param name="vesselPosition">The vessel position vector.</param>
        private void UpdateInfluencingBodies(double mjdSeconds, Vector3d vesselPosition)
        {
            influencingBodies.Clear();
            if (_systemTree != null)
            {
                influencingBodies.AddLast(_systemTree);
                // This performs a breadth-first walk of the body tree. Children appended to the
                // list are visited later in the same loop.
                for (LinkedListNode<CelBodyTrajectoryWrapper> curBodyNode = influencingBodies.First; curBodyNode != null;
                        curBodyNode = curBodyNode.Next)
                {
                    double distSqr = (curBodyNode.Value.getPositionAtTime(mjdSeconds) - vesselPosition).LengthSquared();
                    if (distSqr < curBodyNode.Value.sgiDistanceSquared)
                    {
                        if (distSqr < curBodyNode.Value.body.soi * curBodyNode.Value.body.soi)
                        {
                            curSOIBody = curBodyNode.Value;
                        }
                        foreach (CelBodyTrajectoryWrapper childBody in curBodyNode.Value.children)
                        {
                            // A child is added only when the vessel's distance from the parent
                            // lies within the child's orbital range, widened by its SGI.
                            if (distSqr > childBody.periapsisMinusSGIDistSquared &&
                                distSqr < childBody.apoapsisPlusSGIDistSquared)
                            {
                                influencingBodies.AddLast(childBody);
                            }
                        }
                    }
                    else
                    {
                        // This steps back before removing so that the loop's Next still works. The
                        // root is never removed, because otherwise Previous would be null here.
                        curBodyNode = curBodyNode.Previous;
                        influencingBodies.Remove(curBodyNode.Next);
                    }
                }
            }
        }

        /// <summary>
        /// Calculates a base acceleration vector for the position and updates the acceleration
        /// cache.
        /// </summary>
        /// <param name="position">The current position vector.</param>
        /// <param name="mjdSeconds">The current MJD.</param>
        /// <returns>
        /// The sum of acceleration vectors of bodies in their SGI in the
        /// current vessel position.
        /// </returns>
        private Vector3d getGravityAccelerationSum(Vector3d position, double mjdSeconds)
        {
            // The cache avoids a second gravity sum when the same position and time repeat, such
            // as the initial point of consecutive steps.
            if (mjdSeconds != mjdSecondsAccelerationCache || !position.Equals(positionAccelerationCache))
            {
                Vector3d accelSum = new Vector3d();
                foreach (CelBodyTrajectoryWrapper body in influencingBodies)
                {
                    Vector3d distance = body.getPositionAtTime(mjdSeconds) - position;
                    double distanceLength = distance.Length();
                    accelSum += distance * (body.body.mass / (distanceLength * distanceLength * distanceLength));
                }
                accelerationSumCache = accelSum * Constants.GravitationalConstant;
                mjdSecondsAccelerationCache = mjdSeconds;
                positionAccelerationCache = position;
            }
            return accelerationSumCache;
        }

        /// <summary>
        /// Converts the acceleration vectors defined by the current maneuver node to a vector
        /// in the vessels x/y/z coordinate system.
        /// </summary>
        /// <remarks>
        /// The y vector of the node acceleration vectors translates to the relative velocity
        /// direction, z translates to the orbital plane normal, x translates to the direction
        /// orthogonal to both.
        /// </remarks>
        /// <param name="mjdSeconds">The current simulation time.</param>
        /// <param name="position">The current position vector.</param>
        /// <param name="velocity">The current velocity vector.</param>
        /// <returns>The current acceleration vector.</returns>
        private Vector3d getManeuverAcceleration(double mjdSeconds, Vector3d position, Vector3d velocity)
        {
            if (currentManeuver == null)
            {
                return new Vector3d();
            }
            Vector3d celBodyVector = curManeuverReferenceBodyWrapper.getPositionAtTime(mjdSeconds);
            Vector3d celBodyVelocity = curManeuverReferenceBodyWrapper.getVelocityAtTime(mjdSeconds);
            Vector3d orthogonalForward = position - celBodyVector;
            Vector3d relOldProjected = velocity - celBodyVelocity;
            Vector3d orthoLeft = Vector3d.Cross(orthogonalForward, relOldProjected);
            Vector3d orthoUp = Vector3d.Cross(relOldProjected, orthoLeft);
            Vector3d accelVector = currentManeuver.getAccelerationAtMjd(mjdSeconds);

            // The burn is expressed in a local frame: y lies along the relative velocity, x is
            // in-plane and perpendicular to it, and z lies along the orbit normal. Radial or zero
            // velocity gives NaN.
            return Vector3d.Normalize(relOldProjected) * accelVector.y +
                Vector3d.Normalize(orthoUp) * accelVector.x +
                Vector3d.Normalize(orthoLeft) * accelVector.z;
        }

        #region interpolators
        /// <summary>
        /// Interpolate a step to get the position vector after <paramref name="dt"/> seconds have passed.
        /// </summary>
        /// <param name="initialPosition">
        /// The initial position for the interpolator step.
        /// </param>
        /// <param name="initialVelocity">
        /// The initial velocity for the interpolator step.
        /// </param>
        /// <param name="mjdSeconds">The mjd time of the current trajectory point.</param>
        /// <param name="dt">The time of flight required for the next trajectory point.</param>
        /// <param name="newPosition">
        /// A vector object to contain the position of the next trajectory point.
        /// </param>
        /// <param name="newVelocity">
        /// A vector object to contain the velocity of the next trajectory point.
        /// </param>
        private void LinearInterpolator(Vector3d initialPosition, Vector3d initialVelocity,
            double mjdSeconds, double dt,
            out Vector3d newPosition, out Vector3d newVelocity)
        {
            // Gravity plus the thrust of the current maneuver, as in RungeKutta4.
            Vector3d accelInit = getGravityAccelerationSum(initialPosition, mjdSeconds) +
                getManeuverAcceleration(mjdSeconds, initialPosition, initialVelocity);
            // accelInter is the acceleration at the end of dt
            Vector3d intermediate = initialPosition + initialVelocity * dt + accelInit * (0.5 * dt * dt);
            Vector3d accelInter = getGravityAccelerationSum(intermediate, mjdSeconds + dt) +
                getManeuverAcceleration(mjdSeconds + dt, intermediate, initialVelocity + accelInit * dt);
            // This uses trapezoidal averaging of the acceleration at the start and at a predicted
            // end point.
            Vector3d accelFinal = (accelInit + accelInter) * (0.5 * dt);
            // The final results for the first stage.
            newPosition = initialPosition + initialVelocity * dt + accelFinal * (0.5 * dt);
            newVelocity = initialVelocity + accelFinal;
        }

        /// <summary>
        /// Interpolate a step to get the position vector after <paramref name="dt"/> seconds have passed.
        /// </summary>
        /// <param name="initialPosition">
        /// The initial position for the interpolator step.
        /// </param>
        /// <param name="initialVelocity">
        /// The initial velocity for the interpolator step.
        /// </param>
        /// <param name="mjdSeconds">The mjd time of the current trajectory point.</param>
        /// <param name="dt">The time of flight required for the next trajectory point.</param>
        /// <param name="newPosition">
        /// A vector object to contain the position of the next trajectory point.
        /// </param>
        /// <param name="newVelocity">
        /// A vector object to contain the velocity of the next trajectory point.
        /// </param>
        private void QuadraticInterpolator(Vector3d initialPosition, Vector3d initialVelocity,
            double mjdSeconds, double dt,
            out Vector3d newPosition, out Vector3d newVelocity)
        {
            double h = dt * 0.5;
            double h2 = dt * dt;
            double h3 = h2 * dt;
            Vector3d accelInit = getGravityAccelerationSum(initialPosition, mjdSeconds) +
                getManeuverAcceleration(mjdSeconds, initialPosition, initialVelocity);
            // accelInter is the acceleration in the middle of dt
            Vector3d intermediate = initialPosition + initialVelocity * h + accelInit * (0.5 * h * h);
            Vector3d accelInter = getGravityAccelerationSum(intermediate, mjdSeconds + h) +
                getManeuverAcceleration(mjdSeconds + h, intermediate, initialVelocity + accelInit * h);
            // accelFinal is the acceleration at the end of dt
            Vector3d finalPos = initialPosition + initialVelocity * dt + accelInter * (0.5 * h2);
            Vector3d accelFinal = getGravityAccelerationSum(finalPos, mjdSeconds + dt) +
                getManeuverAcceleration(mjdSeconds + dt, finalPos, initialVelocity + accelInter * dt);

            // The acceleration is fitted as a quadratic a0 + b*t + c*t^2 through the samples at 0,
            // dt/2 and dt. d and e are that fit integrated once and twice.
            Vector3d b = (accelInit * -3d - accelFinal + accelInter * 4) * (1 / dt);
            Vector3d c = (accelInit + accelFinal - accelInter * 2) * 2 * (1 / h2);
            Vector3d d = (accelInit * dt + b * (0.5 * h2) + c * (h3 / 3d));
            Vector3d e = (initialVelocity * dt + accelInit * (0.5 * h2) + b * (h3 / 6d) + c * (h2 * h2 / 12d));

            newPosition = initialPosition + e;
            newVelocity = initialVelocity + d;
        }

        /// <summary>
        /// Interpolate a step to get the position vector after <paramref name="dt"/> seconds have passed.
        /// </summary>
        /// <param name="initialPosition">
        /// The initial position for the interpolator step.
        /// </param>
        /// <param name="initialVelocity">
        /// The initial velocity for the interpolator step.
        /// </param>
        /// <param name="mjdSeconds">The mjd time of the current trajectory point.</param>
        /// <param name="dt">The time of flight required for the next trajectory point.</param>
        /// <param name="newPosition">
        /// A vector object to contain the position of the next trajectory point.
        /// </param>
        /// <param name="newVelocity">
        /// A vector object to contain the velocity of the next trajectory point.
        /// </param>
        private void RungeKutta4Interpolator(Vector3d initialPosition, Vector3d initialVelocity,
            double mjdSeconds, double dt,
            out Vector3d newPosition, out Vector3d newVelocity)
        {
            // The k terms are increments already scaled by dt, so the final weighted sum is
            // divided by 6 without another dt.
            Vector3d k1v = initialVelocity * dt;
            Vector3d k1a = (getGravityAccelerationSum(initialPosition, mjdSeconds) +
                getManeuverAcceleration(mjdSeconds, initialPosition, initialVelocity)) * dt;

            double t = mjdSeconds + dt * 0.5;
            Vector3d intermediate = initialPosition + k1v * 0.5;
            Vector3d interVel = initialVelocity + k1a * 0.5;
            Vector3d k2v = interVel * dt;
            Vector3d k2a = (getGravityAccelerationSum(intermediate, t) +
                getManeuverAcceleration(t, intermediate, interVel)) * dt;

            intermediate = initialPosition + k2v * 0.5;
            interVel = initialVelocity + k2a * 0.5;
            Vector3d k3v = interVel * dt;
            Vector3d k3a = (getGravityAccelerationSum(intermediate, t) +
                getManeuverAcceleration(t, intermediate, interVel)) * dt;

            t = mjdSeconds + dt;
            intermediate = initialPosition + k3v;
            interVel = initialVelocity + k3a;
            Vector3d k4v = interVel * dt;
            Vector3d k4a = (getGravityAccelerationSum(intermediate, t) +
                getManeuverAcceleration(t, intermediate, interVel)) * dt;

            newPosition = initialPosition + (k1v + (k2v + k3v) * 2 + k4v) * (1.0 / 6.0);
            newVelocity = initialVelocity + (k1a + (k2a + k3a) * 2 + k4a) * (1.0 / 6.0);
        }
        #endregion
    }
}
