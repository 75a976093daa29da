/*
 * Shared constants: seconds per day and the gravitational constant in SI units.
 */
using Orbiter_Navigator.VectorMath;

namespace Orbiter_Navigator.Model {
    class Constants {
        public const int SecondsPerDay = 24 * 60 * 60;
        public const double GravitationalConstant = 6.67259E-11; //m^3 / (kg  * s^2)
    }
}
