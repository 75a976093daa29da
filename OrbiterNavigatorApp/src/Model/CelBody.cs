/*
 * Builds a tree of celestial bodies that mirrors the simulator's CelBodyData and turns each body's
 * Kepler orbit into an absolute position. createFromCelBodyData makes the tree once, and
 * updateFromCelBodyDataRecursive refreshes its values in place. calcStateVectorRecursive must then
 * be called from the root, so each parent's position is set before its children add their offsets
 * to it. Lookups by id or name, and the descendant test, walk the same children lists depth first.
 */
using System.Collections.Generic;
using Orbiter_Navigator.Communication;
using Orbiter_Navigator.VectorMath;

namespace Orbiter_Navigator.Model
{
    /// <summary>
    /// Node of the celestial body tree built from the simulator's CelBodyData; position is absolute
    /// and set by calcStateVectorRecursive.
    /// </summary>
    public class CelBody
    {
        /// <summary>
        /// Raised by calcStateVectorRecursive after the new position is stored and before the
        /// children are updated.
        /// </summary>
        public delegate void PositionChanged();
        public event PositionChanged positionChanged;

        public int id;
        public string name;
        public double mass;
        public double radius;
        public double soi;
        public KeplerOrbit orbit;
        /// <summary>
        /// Epoch of the orbit elements in MJD seconds.
        /// </summary>
        public double orbitEpoch;
        public CelBody parent;
        public List<CelBody> children = new List<CelBody>();
        /// <summary>
        /// Absolute position as of the last calcStateVectorRecursive run on this branch; it starts
        /// as the zero vector.
        /// </summary>
        public Vector3d position = new Vector3d();

        public static CelBody createFromCelBodyData(CelBodyData data)
        {
            if (data == null)
                return null;
            CelBody body = new CelBody();
            body.id = data.id;
            body.name = data.name;
            body.mass = data.mass;
            body.radius = data.radius;
            body.soi = data.soi;
            body.orbit = data.orbit;
            body.orbitEpoch = data.orbitEpoch;
            // Recursion copies the whole subtree and links each child back to its parent, which
            // getStateVectorsAtTime needs for the parent's mass.
            foreach (CelBodyData childData in data.children)
            {
                CelBody child = createFromCelBodyData(childData);
                child.parent = body;
                body.children.Add(child);
            }
            return body;
        }

        /// <summary>
        /// State vectors relative to the parent; the root gets zero vectors.
        /// </summary>
        public void getStateVectorsAtTime(double mjdSeconds, out Vector3d position, out Vector3d velocity)
        {
            if (parent == null)
            {
                position = new Vector3d();
                velocity = new Vector3d();
                return;
            }
            // Uses the parent's mass for the gravitational parameter and the time since the orbit
            // epoch; for example, 1000 s past orbitEpoch propagates the orbit by 1000 s.
            orbit.getStateVectorAtTime(Constants.GravitationalConstant * parent.mass, mjdSeconds - orbitEpoch, out position, out velocity);
        }

        public void calcStateVectorRecursive(double mjdSeconds)
        {
            Vector3d relativePosition, velocity;
            // The velocity is computed but dropped; only the position is kept.
            getStateVectorsAtTime(mjdSeconds, out relativePosition, out velocity);
            position = parent == null ? relativePosition : parent.position + relativePosition;
            if (positionChanged != null)
                positionChanged();
            foreach (CelBody child in children)
                child.calcStateVectorRecursive(mjdSeconds);
        }

        /// <summary>
        /// Refreshes the values of the tree from data of the same shape; children are matched by
        /// their order.
        /// </summary>
        public void updateFromCelBodyDataRecursive(CelBodyData data)
        {
            id = data.id;
            name = data.name;
            mass = data.mass;
            radius = data.radius;
            soi = data.soi;
            orbitEpoch = data.orbitEpoch;
            // Updates the existing orbit object rather than replacing it, so the field keeps its
            // instance; positions stay stale until calcStateVectorRecursive runs.
            orbit.updateFromOrbit(data.orbit);
            // Extra children on either side are skipped, so added or removed bodies are not
            // reflected in the tree.
            for (int i = 0; i < children.Count && i < data.children.Count; i++)
                children[i].updateFromCelBodyDataRecursive(data.children[i]);
        }

        /// <summary>
        /// Searches depth first in child order; with duplicate ids the first one found wins, and
        /// null means there is no match in this subtree.
        /// </summary>
        public CelBody getById(int id)
        {
            if (this.id == id)
                return this;
            foreach (CelBody child in children)
            {
                CelBody result = child.getById(id);
                if (result != null)
                    return result;
            }
            return null;
        }

        public CelBody getByName(string name)
        {
            // Case-sensitive ordinal string comparison.
            if (this.name == name)
                return this;
            foreach (CelBody child in children)
            {
                CelBody result = child.getByName(name);
                if (result != null)
                    return result;
            }
            return null;
        }

        /// <summary>
        /// Whether body is a descendant of this body.
        /// </summary>
        public bool isChildRecursive(CelBody body)
        {
            // The body itself does not count, so a.isChildRecursive(a) is false.
            foreach (CelBody child in children)
            {
                if (child == body || child.isChildRecursive(body))
                    return true;
            }
            return false;
        }
    }
}
