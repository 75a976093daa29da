/*
 * Mirrors a CelBody tree with wrappers that hold distance bounds derived from each body's mass
 * ratio and orbit shape, and that answer absolute position and velocity at a given time.
 * wrapCelBodies builds the mirror breadth first. Each wrapper caches its own parent-relative
 * vectors for the last time asked, then adds its ancestors' results, so repeated queries at one
 * time reuse cached state up the chain.
 */
using System;
using System.Collections.Generic;
using Orbiter_Navigator.VectorMath;

namespace Orbiter_Navigator.Model {
    /// <summary>
    /// Wraps a CelBody in order to precompute a few parameters for state vector calculations
    /// </summary>
    class CelBodyTrajectoryWrapper {
        /// <summary>
        /// Factor in sgiDistanceSquared; a larger value widens the distance around every body.
        /// </summary>
        private const double sgiDistanceThreshold = 1000.0;

        public CelBody body;
        public CelBodyTrajectoryWrapper parent;
        public double sgiDistanceSquared;
        public double periapsisMinusSGIDistSquared;
        public double apoapsisPlusSGIDistSquared;
        public List<CelBodyTrajectoryWrapper> children = new List<CelBodyTrajectoryWrapper>();

        private double vectorCacheMJDSeconds;
        private Vector3d positionAtTime;
        private Vector3d velocityAtTime;

        /// <summary>
        /// The queue gives breadth-first order; each CelBody child gets one wrapper linked both
        /// ways, so the wrapper tree keeps the body tree's shape.
        /// </summary>
        public static CelBodyTrajectoryWrapper wrapCelBodies(CelBody celBodies) {

            CelBodyTrajectoryWrapper root = new CelBodyTrajectoryWrapper(celBodies, null);
            Queue<CelBodyTrajectoryWrapper> openList=new Queue<CelBodyTrajectoryWrapper>();

            openList.Enqueue(root);
            while (openList.Count>0) {
                CelBodyTrajectoryWrapper cWrap = openList.Dequeue();
                CelBodyTrajectoryWrapper cChild;
                foreach (CelBody body in cWrap.body.children) {
                    cChild = new CelBodyTrajectoryWrapper(body,cWrap);
                    cWrap.children.Add(cChild);
                    openList.Enqueue(cChild);
                }     
            }
            return root;
        }

        public CelBodyTrajectoryWrapper(CelBody body, CelBodyTrajectoryWrapper parent) {
            this.body = body;
            this.parent = parent;
            if (parent == null) {   //Root of the tree
                // 1e80 acts as unbounded, and a periapsis bound of 0 covers every distance from
                // the root.
                sgiDistanceSquared = 1e80; // For star this is infinite
                periapsisMinusSGIDistSquared = 0;
                apoapsisPlusSGIDistSquared = 1e80;
            } else {
                // Squared distance = 1000 * (m/M) * a²; for example, m/M = 1e-5 and a = 1e8 give
                // 1e14, a distance of 1e7.
                sgiDistanceSquared = sgiDistanceThreshold * body.mass * body.orbit.a * body.orbit.a / parent.body.mass;
                // Squared periapsis a(1-e) minus that distance, clamped at 0; with e = 0.1 in the
                // example above, (9e7 - 1e7)² = 6.4e15.
                periapsisMinusSGIDistSquared = Math.Pow(Math.Max(0,(body.orbit.a * (1 - body.orbit.e) - Math.Sqrt(sgiDistanceSquared))),2);
                // Squared apoapsis a(1+e) plus that distance; in the example above, (1.1e8 + 1e7)²
                // = 1.44e16.
                apoapsisPlusSGIDistSquared = Math.Pow(body.orbit.a * (1 + body.orbit.e) + Math.Sqrt(sgiDistanceSquared),2);
            }
        }

        public VectorMath.Vector3d getPositionAtTime(double mjdSeconds) {
            // One cache serves both getters because a single call fills both vectors; it is keyed
            // by exact time equality.
            if (mjdSeconds != vectorCacheMJDSeconds) {
                body.getStateVectorsAtTime(mjdSeconds, out positionAtTime, out velocityAtTime);
                vectorCacheMJDSeconds = mjdSeconds;
            }
            if (parent != null) {
                // Recursion adds each ancestor's relative position, each taken from its own cache,
                // giving the position relative to the root.
                return positionAtTime + parent.getPositionAtTime(mjdSeconds);
            }
            return positionAtTime;
        }

        public VectorMath.Vector3d getVelocityAtTime(double mjdSeconds) {
            if (mjdSeconds != vectorCacheMJDSeconds) {
                body.getStateVectorsAtTime(mjdSeconds, out positionAtTime, out velocityAtTime);
                vectorCacheMJDSeconds = mjdSeconds;
            }
            if (parent != null) {
                return velocityAtTime + parent.getVelocityAtTime(mjdSeconds);
            }
            return velocityAtTime;
        }

        /// <summary>
        /// Depth first, and the first match wins when ids repeat; returns null when the id is
        /// absent.
        /// </summary>
        internal CelBodyTrajectoryWrapper getById(int id) {
            if(body.id==id){
                return this;
            }
            CelBodyTrajectoryWrapper result;
            if (children.Count != 0) {
                foreach (CelBodyTrajectoryWrapper descendant in children) {
                    if ((result = descendant.getById(id)) != null) {
                        return result;
                    }
                }
            }
            return null;
        }

        internal CelBodyTrajectoryWrapper getByCelBody(CelBody body) {
            // Reference comparison, so only the same CelBody instance matches.
            if (this.body==body) {
                return this;
            }
            CelBodyTrajectoryWrapper result;
            if (children.Count > 0) {
                foreach (CelBodyTrajectoryWrapper descendant in children) {
                    if ((result = descendant.getByCelBody(body)) != null) {
                        return result;
                    }
                }
            }
            return null;
        }
    }
}
