using System.Collections.Generic;
using Orbiter_Navigator.Communication;

namespace Orbiter_Navigator.Persistence
{
    /// <summary>
    /// Maneuver List version 1 file format
    /// </summary>
    public class OrbiterNavigatorManeuverFileV1
    {
        /// <summary>
        /// Maneuvers in saved order; the reload rebuilds the chain from this order.
        /// </summary>
        public List<ManeuverData> maneuvers;
    }
}
