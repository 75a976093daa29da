/*
 * Formats physical values as short strings with two decimals, an invariant-culture decimal point
 * and a unit prefix chosen from the truncated base-10 exponent of the value.
 */
using System;

namespace Orbiter_Navigator.View3D {
    public class ValueFormatter {
        // Distance in meters
        public static string FormatDistance(double distanceMeters) {
            string dst;
            int distExp = (int)Math.Log10(distanceMeters);

            if (distExp < 3) {
                dst = distanceMeters.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "m";
            } else if (distExp < 6) {
                dst = (distanceMeters / 1000d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "km";
            } else if (distExp < 9) {
                dst = (distanceMeters / 1000000d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "Mm";
            } else if (distExp < 11) {
                dst = (distanceMeters / 1000000000d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "Gm";
            } else {
                dst = (distanceMeters / 149597870689.0d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "AU";
            }
            return dst;
        }

        /// <summary>
        /// Reuses the distance units per second, e.g. 7700 gives 7.70km/s.
        /// </summary>
        internal static string FormatVelocity(double velocityMetersPerSecond) {
            return FormatDistance(velocityMetersPerSecond)+"/s";
        }

        /// <summary>
        /// Thousands of kilograms print as t, kt, Mt and Gt; e.g. 25,000 kg has exponent 4 and
        /// prints 25.00t.
        /// </summary>
        internal static string FormatMass(double mass_kg) {
            string value;
            int mexp = (int)Math.Log10(mass_kg);

            if (mexp < 3) {
                value = mass_kg.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "kg";
            } else if (mexp < 6) {
                value = (mass_kg / 1000d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "t";
            } else if (mexp < 9) {
                value = (mass_kg / 1000000d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "kt";
            } else if (mexp < 12) {
                value = (mass_kg / 1000000000d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "Mt";
            } else {
                value = (mass_kg / 1000000000000d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "Gt";
            }
            return value;
        }

        /// <summary>
        /// The exponent comes from the magnitude, so negative energies keep their sign with the
        /// right prefix, e.g. -29,600,000 prints -29.60MJ/kg.
        /// </summary>
        internal static string FormatEnergyPerUnitMass(double energyPUM) {
            string value;
            int mexp = (int)Math.Log10(Math.Abs(energyPUM));

            if (mexp < 3) {
                value = energyPUM.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "J/kg";
            } else if (mexp < 6) {
                value = (energyPUM / 1000d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "kJ/kg";
            } else if (mexp < 9) {
                value = (energyPUM / 1000000d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "MJ/kg";
            } else if (mexp < 12) {
                value = (energyPUM / 1000000000d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "GJ/kg";
            } else {
                value = (energyPUM / 1000000000000d).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "TJ/kg";
            }
            return value;
        }
    }
}
