/*
 * Plain data for one vessel: its masses, main engine figures, and initial position and velocity at
 * an epoch, tied to a body by celBodyId.
 */
namespace Orbiter_Navigator.Model {
    public class VesselData {
        public string name;
        public double emptyMass;
        public double fuelMass;
        public double mainEngineISP;
        public double mainEngineThrust;

        public VectorMath.Vector3d initialPosition;
        public VectorMath.Vector3d initialVelocity;
        public double epoch;
        public int celBodyId;
    }
}
