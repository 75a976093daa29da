/*
 * Holds one sampled state of a trajectory: its time in MJD seconds, absolute position and
 * velocity, position and speed relative to a reference body, and fuel left. Both constructors
 * store clones of position and velocity, while the relative position is stored as passed.
 */
using Orbiter_Navigator.VectorMath;

namespace Orbiter_Navigator.Model
{
    /// <summary>
    /// Represents a position/velocity state for a given MJD.
    /// </summary>
    public class TrajectoryNode
    {
        public double mjdSeconds;

        public Vector3d position;

        public Vector3d velocity;

        public Vector3d refRelativePosition;

        /// <summary>
        /// A speed magnitude, unlike the vector refRelativePosition.
        /// </summary>
        public double refRelativeVelocity;

        public double fuelLeft;

        /// <summary>
        /// Leaves refRelativePosition null and the relative speed and fuelLeft at zero.
        /// </summary>
        public TrajectoryNode(double mjdSeconds, Vector3d position, Vector3d velocity)
        {
            this.mjdSeconds = mjdSeconds;
            this.position = (Vector3d)position.Clone();
            this.velocity = (Vector3d)velocity.Clone();
        }

        public TrajectoryNode(double mjdSeconds, Vector3d position, Vector3d velocity,
            Vector3d refRelPosition, double refRelVelocity, double fuelLeft)
        {
            this.mjdSeconds = mjdSeconds;
            this.position = (Vector3d)position.Clone();
            this.velocity = (Vector3d)velocity.Clone();
            refRelativePosition = refRelPosition;
            refRelativeVelocity = refRelVelocity;
            this.fuelLeft = fuelLeft;
        }
    }
}
