/*
 * Holds the calculated trajectory as a time-ordered node list, plus maneuver sections and closest
 * target approaches, and derives the vessel's state at a chosen view time by linear interpolation
 * between neighbouring nodes. setViewTimeMJDSeconds remembers the view time, so replacing the node
 * list recomputes the state at the same time. Shape readers and the view-state update lock on the
 * instance, and the event accessors are synchronized on the same object. Listeners hear
 * TRAJECTORY_PATH when the nodes are replaced and CURRENT_POSITION after each view-state update.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Orbiter_Navigator.VectorMath;

namespace Orbiter_Navigator.Model
{
    public class Trajectory
    {

        public delegate void Changed(ChangedData changedData);
        public enum ChangedData
        {
            TRAJECTORY_PATH,
            CURRENT_POSITION,
        }
        private Changed changedHandlers;

        private List<TrajectoryNode> _nodeList = new List<TrajectoryNode>(1000);
        public List<TrajectoryNode> nodeList {
            get {
                return _nodeList;
            }
            set {
                _nodeList = value;
                OnTrajectoryUpdated();
            }
        }

        public class Section
        {
            public Maneuver maneuver;
            public int startIndex;
            public int endIndex;
        }

        public List<Section> maneuverSections = new List<Section>();

        public class ClosestTargetApproach
        {
            public CelBody target;
            public Vector3d targetPosition = new Vector3d();
            /// <summary>
            /// Starts at the largest double, and nodeIndex at -1, until a node is assigned.
            /// </summary>
            public double distance = double.MaxValue;
            public double mjdSeconds;
            public int nodeIndex = -1;
            public double inclination;
            public double relVelocity;

            public ClosestTargetApproach(CelBody target)
            {
                this.target = target;
            }
        }

        public List<ClosestTargetApproach> closestTargetApproaches = new List<ClosestTargetApproach>();

        public Trajectory()
        {
        }

        /// <summary>
        /// Returns a copy of the reference-relative positions taken under the lock, or null when
        /// there are no nodes.
        /// </summary>
        public Vector3d[] getShape()
        {
            lock (this)
            {
                if (nodeList.Count == 0)
                    return null;

                Vector3d[] result = new Vector3d[nodeList.Count];

                int i = 0;
                foreach (TrajectoryNode node in nodeList)
                    result[i++] = node.refRelativePosition;

                return result;
            }
        }

        /// <summary>
        /// Returns the same per-node positions as getShape.
        /// </summary>
        public Vector3d[] getDebugShape()
        {
            lock (this)
            {
                if (nodeList.Count == 0)
                    return null;

                Vector3d[] result = new Vector3d[nodeList.Count];

                int i = 0;
                foreach (TrajectoryNode node in nodeList)
                    result[i++] = node.refRelativePosition;

                return result;
            }
        }

        public Vector3d currentViewPosition;
        public double currentRefRelVelocity;
        public double currentFuelLeft;
        public double currentOrbitalEnergyPUM;

        private double currentViewMJDSeconds;
        /// <summary>
        /// Finds the node at or before the time; e.g. nodes at 0, 10 and 20 s with time 15 give
        /// index 1 and factor 0.5, halfway between nodes 1 and 2. A time after the last node takes
        /// the last node's values, and one before the first clears the state.
        /// </summary>
        internal void setViewTimeMJDSeconds(double mjdSeconds)
        {
            lock (this)
            {
                int beforeIndex = findNodeIndexBeforeMJD(mjdSeconds);

                // The search is strictly less-than, so a time equal to a node's own time is moved
                // onto that node; this also catches a time equal to the first node, where the
                // search returned -1.
                if (nodeList.Count >= beforeIndex + 2
                     && nodeList[beforeIndex + 1].mjdSeconds == mjdSeconds)
                    beforeIndex++;

                if (beforeIndex != -1)
                {
                    if (beforeIndex == nodeList.Count - 1)
                    {
                        currentViewPosition = nodeList[beforeIndex].refRelativePosition;
                        currentRefRelVelocity = nodeList[beforeIndex].refRelativeVelocity;
                        currentFuelLeft = nodeList[beforeIndex].fuelLeft;
                    }
                    else
                    {
                        double factor = (mjdSeconds - nodeList[beforeIndex].mjdSeconds) / (nodeList[beforeIndex + 1].mjdSeconds - nodeList[beforeIndex].mjdSeconds);
                        currentViewPosition = nodeList[beforeIndex].refRelativePosition + (nodeList[beforeIndex + 1].refRelativePosition - nodeList[beforeIndex].refRelativePosition) * factor;
                        currentRefRelVelocity = nodeList[beforeIndex].refRelativeVelocity + (nodeList[beforeIndex + 1].refRelativeVelocity - nodeList[beforeIndex].refRelativeVelocity) * factor;
                        currentFuelLeft = nodeList[beforeIndex].fuelLeft + (nodeList[beforeIndex + 1].fuelLeft - nodeList[beforeIndex].fuelLeft) * factor;
                    }
                    // Energy per unit mass, v²/2 − G·M/r, with r the distance from the reference
                    // body, which must be set whenever nodes exist.
                    currentOrbitalEnergyPUM = currentRefRelVelocity * currentRefRelVelocity * 0.5 - Constants.GravitationalConstant * referenceBody.mass / currentViewPosition.Length();
                }
                else
                {
                    currentViewPosition = null;
                    currentRefRelVelocity = 0;
                    currentFuelLeft = 0;
                    currentOrbitalEnergyPUM = 0;
                }
            }
            // Handlers run outside the lock.
            currentViewMJDSeconds = mjdSeconds;
            if (changedHandlers != null)
            {
                changedHandlers(ChangedData.CURRENT_POSITION);
            }
        }

        public CelBody referenceBody;

        /// <summary>
        /// Binary search over nodes sorted by time: returns the last index whose time is below the
        /// argument, or -1 for an empty list or a time at or before the first node; e.g. times 0,
        /// 10, 20 and argument 25 give 2.
        /// </summary>
        internal int findNodeIndexBeforeMJD(double mjdSeconds)
        {
            if (nodeList.Count == 0 || nodeList[0].mjdSeconds >= mjdSeconds)
                return -1;

            int left = 0;
            int right = nodeList.Count;

            while (right - left > 1)
            {
                int mid = left + ((right - left) / 2);

                if (nodeList[mid].mjdSeconds < mjdSeconds)
                    left = mid;
                else
                    right = mid;
            }

            return left;
        }

        /// <summary>
        /// Synchronized accessors lock the instance, the same lock used by getShape and
        /// setViewTimeMJDSeconds.
        /// </summary>
        public event Changed changed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                changedHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                changedHandlers -= value;
            }
        }

        /// <summary>
        /// Notifies path listeners, then recomputes the view state at the last view time against
        /// the new nodes.
        /// </summary>
        public void OnTrajectoryUpdated()
        {
            if (changedHandlers != null)
            {
                changedHandlers(ChangedData.TRAJECTORY_PATH);
            }
            setViewTimeMJDSeconds(currentViewMJDSeconds);
        }
    }
}
