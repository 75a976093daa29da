using System;
using Orbiter_Navigator.Model;
using Orbiter_Navigator.VectorMath;

namespace Orbiter_Navigator.Model
{
    /// <summary>
    /// Describes the geometry of a spacecraft trajectory, which have a conic section shape.
    /// </summary>
    public class KeplerOrbit
    {
        /// <summary>
        /// Specify a custom delegate to receive notification of a change to the orbit.
        /// </summary>
        public delegate void changedHandler();

        /// <summary>
        /// `a` is the semi-major axis; for parabolas,
        ///  <code>a = INFINITY</code>, and also, for almost parabolas,
        ///  `a` is extremely large and unuseful. The semi-major axis defines the size of the conic.
        /// `a` is in meters. This is a "width" parameter of the trajectory.
        /// </summary>
        public double a;

        /// <summary>
        ///  `e` is the eccentricity, which can vary between 0 (for circular
        ///  orbits), through 0<`e`<1 (more generically, when the trajectory is an ellipse),
        ///  `e`=1 (when the trajectory is a parabola), 1<`e`<INFINITY (when the
        ///  trajectory is a hyperbola), and
        ///  <code>`e` = INFINITY</code> when (for a radial trajectory ). `e` is a ratio.
        /// </summary>
        public double e;

        /// <summary>
        /// `i` is the inclination relative to the global XY plane, from 0 to PI radians.
        /// </summary>
        public double i;

        /// <summary>
        /// `theta' is the rotation about the global Z axis to the ascending node.
        /// </summary>
        public double theta;

        /// <summary>
        /// <para><code>omegab</code> is the longitude of periapsis: the sum of `theta` and the
        /// angle between the ascending node and the periapsis, measured in the orbital plane.</para>
        /// </summary>
        public double omegab;

        /// <summary>
        /// `L` <b>defines the position of the orbiting object on its orbit at the epoch
        /// of the osculating elements</b>.<br/>
        /// `L` is the <i>mean longitude:</i> sum of the mean anomaly and the longitude of periapsis.
        /// </summary>
        public double L;

        /// <summary>
        /// Backing delegate for the changed event; it stays null until a handler is added.
        /// </summary>
        private changedHandler changedHandlers;

        public KeplerOrbit()
        {
            a = 1.0;
            e = 0.0;
            i = 0.0;
            theta = 0.0;
            omegab = 0.0;
            L = 0.0;
        }

        /// <summary>
        /// Constructs a KeplerOrbit from the Keplerian orbital elements. 
        /// </summary>
        /// <param name="a">Semi-major axis.</param>
        /// <param name="e">Eccentricity.</param>
        /// <param name="i">Inclination.</param>
        /// <param name="theta">Angle to ascending node.</param>
        /// <param name="omegab">Longitude of periapsis.</param>
        /// <param name="L">Mean longitude (sum of mean anomaly and longitude of periapsis).</param>
        public KeplerOrbit(double a, double e, double i, double theta, double omegab, double L)
        {
            this.a = a;
            this.e = e;
            this.i = i;
            this.theta = theta;
            this.omegab = omegab;
            this.L = L;
        }

        /// <summary>
        /// Computes an array of approximately evenly distributed points that gives an
        /// outline of the conic section represented by the orbit.
        /// </summary>
        /// <param name="numPoints">The number of points to compute.</param>
        /// <param name="pe">The point of periapsis.</param>
        /// <param name="ap">The point of apoapsis.</param>
        /// <param name="an">The ascending node.</param>
        /// <param name="dn">The descending node.</param>
        /// <returns>An array of Vector3d.</returns>
        public Vector3d[] GetShape(int numPoints, out Vector3d pe, out Vector3d ap, out Vector3d an, out Vector3d dn)
        {
            Vector3d[] points = new Vector3d[numPoints];
            double trueAnomaly, r;
            Vector3d r_vec;
            // Semi-latus rectum p = a(1 - e²). For a = 7e6 and e = 0.1, p = 6.93e6. For e = 1 with
            // a finite, p is 0 and every outline point falls on the focus.
            double p = a * (1 - e * e);
            // Argument of periapsis: longitude of periapsis minus the node longitude.
            double argumentOfPeriapsis = omegab - theta;
            // Before rotation, periapsis lies on +X of the orbital plane and apoapsis on -X.
            pe = new Vector3d(a * (1 - e), 0, 0);
            ap = new Vector3d(-a * (1 + e), 0, 0);

            // With numPoints 0 the array is empty and only the four out points are computed. A
            // negative count throws when the array is allocated.
            if (numPoints == 1)
            {
                points[0] = pe;
            }
            else if (numPoints > 1) // draw the entire shape
            {
                double max_angle = Math.PI;
                // An open conic only reaches the angles where 1 + e·cos(ν) > 0, so the sweep stops
                // short of the asymptotes.
                if (e >= 1.0) // open and hyperbolic trajectories
                {
                    max_angle = Math.Acos(-1.0 / e); // angle at infinity
                    // Scaling by n/(n+1) keeps the end points off the asymptote, where r would be
                    // infinite. For e = 2 and 9 points, 2.094 rad becomes 1.885 rad.
                    max_angle *= (double)numPoints / (numPoints + 1);
                }

                // The sweep runs from -max_angle to +max_angle inclusive. For an ellipse with 33
                // points the step is π/16, and the first and last points coincide, closing the
                // loop.
                double increment = 2.0 * max_angle / (numPoints - 1);

                // in the orbital plane
                trueAnomaly = -max_angle;
                for (int i = 0; i < numPoints; i++)
                {
                    // Abs keeps r positive whatever sign p has for a hyperbola.
                    r = Math.Abs(p / (1.0 + e * Math.Cos(trueAnomaly)));
                    r_vec = new Vector3d(Math.Cos(trueAnomaly), Math.Sin(trueAnomaly), 0.0);

                    points[i] = r_vec * r;
                    trueAnomaly += increment;
                }
            }

            // The ascending node lies at true anomaly -ω in the orbital plane, and the descending
            // node at π - ω.
            trueAnomaly = -argumentOfPeriapsis;
            r = p / (1.0 + e * Math.Cos(trueAnomaly));
            // With p > 0, a non-positive radius means the conic never reaches that direction (the
            // far side of a hyperbola). The node is then reported as the origin.
            if (r <= 0.0)
                an = new Vector3d(0.0, 0.0, 0.0);
            else
            {
                r_vec = new Vector3d(Math.Cos(trueAnomaly), Math.Sin(trueAnomaly), 0.0);
                an = r_vec * r;
            }

            trueAnomaly = Math.PI - argumentOfPeriapsis;
            r = p / (1.0 + e * Math.Cos(trueAnomaly));
            if (r <= 0.0)
                dn = new Vector3d(0.0, 0.0, 0.0);
            else
            {
                r_vec = new Vector3d(Math.Cos(trueAnomaly), Math.Sin(trueAnomaly), 0.0);
                dn = r_vec * r;
            }

            Matrixd rotz = Matrixd.CreateRotationZ(argumentOfPeriapsis);
            Matrixd rotx = Matrixd.CreateRotationX(i);
            Matrixd rotz2 = Matrixd.CreateRotationZ(theta);

            // One matrix carries outline, apsides and nodes into the global frame, so they stay
            // consistent with each other.
            Matrixd rot_matrix = rotz2 * rotx * rotz;
            pe = Vector3d.Transform(pe, rot_matrix);
            ap = Vector3d.Transform(ap, rot_matrix);
            an = Vector3d.Transform(an, rot_matrix);
            dn = Vector3d.Transform(dn, rot_matrix);

            if (numPoints != 0)
            {
                for (int i = 0; i < numPoints; i++)
                {
                    points[i] = Vector3d.Transform(points[i], rot_matrix);
                }
            }
            return points;
        }

        /// <summary>
        /// Mean motion n = sqrt(mu/|a|³); the Abs admits a negative a. For mu = 3.986e14 and a =
        /// 7e6, n ≈ 1.078e-3 rad/s, a period of about 5829 s.
        /// </summary>
        public double getMeanAnomalyAtTime(double mu, double timeSinceEpoch)
        {
            double n = Math.Sqrt(mu / Math.Pow(Math.Abs(a), 3.0));
            double meanAnomaly = timeSinceEpoch * n;

            // L - omegab is the mean anomaly at epoch. An open orbit does not repeat, so its mean
            // anomaly is not wrapped.
            if (e >= 1.0)
                return L - omegab + meanAnomaly;
            // C# % keeps the sign of the dividend, so negatives are lifted into [0, 2π): -1
            // becomes 5.283.
            double value = (L - omegab + meanAnomaly) % (2.0 * Math.PI);
            while (value < 0)
                value += Math.PI * 2.0;
            return value;
        }

        /// <summary>
        /// Computes the <i>Eccentric Anomaly</i> `E`, the angular parameter that defines the
        /// position of a body that moves along an elliptic orbit.
        /// </summary>
        /// <param name="meanAnomaly">The mean anomaly.</param>
        /// <param name="eccentricAnomalyEstimate">The starting estimate of the eccentric anomaly.</param>
        /// <param name="maxRelativeError">The relative error at which the iteration stops.</param>
        /// <param name="maxIterations">The maximum number of iterations.</param>
        /// <returns>The Eccentric Anomaly as a double.</returns>
        public double getEccentricAnomaly(double meanAnomaly, double eccentricAnomalyEstimate, double maxRelativeError, int maxIterations)
        {
            // Exact comparison; only e of exactly 0 takes this shortcut.
            if (e == 0) // zero eccentricity - for a circle orbit, the true, mean, and eccentric anomalies are all the same.
            {
                return meanAnomaly;
            }

            double eccentricity;
            // With e exactly 1, the hyperbolic derivative e·cosh(E) - 1 is zero at E = 0. The
            // nudge keeps that Newton step finite.
            if (e == 1) // fudge for parabolas
                eccentricity = (e + 0.000001);
            else
                eccentricity = (e);

            double f;
            double relativeError;
            int numIterations = 0;
            do
            {
                // The branch tests e, not the nudged value, so e = 1 takes the hyperbolic branch.
                if (e < 1.0) // ellipse - Newton's iteration
                {
                    // Newton step on M = E - e·sin(E). For e < 1 the derivative 1 - e·cos(E) is
                    // always positive.
                    eccentricAnomalyEstimate -= (eccentricAnomalyEstimate - eccentricity * Math.Sin(eccentricAnomalyEstimate) - meanAnomaly) / (1.0 - eccentricity * Math.Cos(eccentricAnomalyEstimate));
                    f = eccentricAnomalyEstimate - eccentricity * Math.Sin(eccentricAnomalyEstimate);
                }
                else // hyperbola
                {
                    // Newton step on the hyperbolic Kepler equation M = e·sinh(H) - H.
                    eccentricAnomalyEstimate -= (eccentricity * Math.Sinh(eccentricAnomalyEstimate) - eccentricAnomalyEstimate - meanAnomaly) / (eccentricity * Math.Cosh(eccentricAnomalyEstimate) - 1.0);
                    f = eccentricity * Math.Sinh(eccentricAnomalyEstimate) - eccentricAnomalyEstimate;
                }

                // The error is measured on the mean anomaly. With meanAnomaly 0 this is NaN
                // (ending the loop) or infinite (running to maxIterations).
                relativeError = 1.0 - f / meanAnomaly;
                numIterations++;
            } while ((numIterations < maxIterations) && (Math.Abs(relativeError) > Math.Abs(maxRelativeError)));

            // The elliptic result is wrapped into [0, 2π); the hyperbolic anomaly does not repeat.
            if (e < 1.0)
            {
                eccentricAnomalyEstimate %= (Math.PI * 2);
                if (eccentricAnomalyEstimate < 0)
                    eccentricAnomalyEstimate += 2 * Math.PI;
            }
            return eccentricAnomalyEstimate;
        }

        /// <summary>
        /// Calculates the physical angle in the orbital plane from the periapsis
        /// to the position of the body.
        /// </summary>
        /// <param name="mu">Gravitational constant mu -- the standard gravitational
        ///  parameter in N Kg-2 -- which is is the product of G and the mass M of the
        ///  celestial body that the orbiting body is a satellite of. </param>
        /// <param name="eccentricAnomaly">The eccentric anomaly.</param>
        /// <returns>The <i>True Anomaly.</i></returns>
        public double getTrueAnomaly(double mu, double eccentricAnomaly)
        {
            if (e < 1.0)
            {
                // Half-angle relation tan(ν/2) = sqrt((1+e)/(1-e))·tan(E/2); the result lies in
                // (-π, π). For e = 0.5 and E = π/2, ν = 2π/3.
                return 2.0 * Math.Atan(Math.Sqrt((1.0 + e) / (1.0 - e)) * Math.Tan(eccentricAnomaly / 2.0));
            }
            else // Hyperbola
            {
                // Acos yields a value in [0, π] only; the sign of the anomaly tells the inbound
                // branch before periapsis.
                return Math.Sign(eccentricAnomaly) * Math.Acos((Math.Cosh(eccentricAnomaly) - e) / (1.0 - e * Math.Cosh(eccentricAnomaly)));
            }
        }

        /// <summary>
        /// Calculates the state vector information (absolute position and velocity)
        /// for the given true anomaly.
        /// </summary>
        /// <param name="mu">Gravitational constant mu -- the standard gravitational
        /// parameter in N Kg-2 -- which is is the product of G and the mass M of the
        /// celestial body that the orbiting body is a satellite of. </param>
        /// <param name="trueAnomaly">The trueAnomaly.</param>
        public void getStateVector(double mu, double trueAnomaly, out Vector3d position, out Vector3d velocity)
        {
            // Eliminate the possiblility of a rare condition that can
            // happen if a trajectory with an eccentricity of 1.0 is loaded from a file
            double eccentricity = e;
            if (eccentricity == 1.0)
            {
                // The nudge keeps the periapsis distance nonzero in the hyperbolic branch.
                eccentricity += 0.000001;
            }

            Vector3d radialVelocity, nodeDirection, unitZ, transverseVelocity, angularMomentum, nodePart;
            double periapsisDistance, speedSquared, periapsisSpeed;
            // Unit vector toward the ascending node in the global XY plane.
            nodeDirection = new Vector3d(Math.Cos(theta), Math.Sin(theta), 0.0);
            unitZ = new Vector3d(0.0, 0.0, 1.0);
            // Node × Z, scaled by sin(i), with z = cos(i), gives the unit orbit normal (sin i·sin
            // θ, -sin i·cos θ, cos i).
            angularMomentum = Vector3d.Cross(nodeDirection, unitZ);

            angularMomentum *= Math.Sin(i);
            angularMomentum.z = Math.Cos(i);
            angularMomentum = Vector3d.Normalize(angularMomentum);

            if (eccentricity < 1.0)
            {
                // The periapsis distance a(1 - e) and the vis-viva speed there.
                periapsisDistance = this.a * (1.0 - eccentricity * eccentricity) / (1.0 + eccentricity);
                periapsisSpeed = Math.Sqrt(mu * (2.0 / periapsisDistance - 1.0 / a));
            }
            else
            {
                periapsisDistance = Math.Abs(this.a) * (eccentricity * eccentricity - 1.0) / (1.0 + eccentricity);
                periapsisSpeed = Math.Sqrt(mu * (2.0 / periapsisDistance + 1.0 / Math.Abs(this.a)));
            }

            // The unit normal becomes the angular momentum vector h = r_p·v_p.
            angularMomentum *= (periapsisDistance * periapsisSpeed);
            // Argument of latitude u = ω + ν, measured from the ascending node.
            double argumentOfLatitude = this.omegab - this.theta + trueAnomaly;
            nodePart = nodeDirection * Math.Cos(argumentOfLatitude);

            // Direction = cos(u)·node + sin(u)·(normal × node), a unit vector in the orbital
            // plane.
            position = Vector3d.Normalize(angularMomentum);
            position = Vector3d.Cross(position, nodeDirection);
            position = position * Math.Sin(argumentOfLatitude);
            position = position + nodePart;
            // Scaled to the conic radius p/(1 + e·cos ν).
            if (eccentricity < 1.0)
                position = position * (this.a * (1.0 - eccentricity * eccentricity) / (1.0 + eccentricity * Math.Cos(trueAnomaly)));
            else
                position = position * (Math.Abs(this.a) * (eccentricity * eccentricity - 1.0) / (1.0 + eccentricity * Math.Cos(trueAnomaly)));

            // The squared speed v² from vis-viva at the current radius.
            if (eccentricity < 1.0)
                speedSquared = mu * (2.0 / position.Length() - 1.0 / a);
            else
                speedSquared = mu * (2.0 / position.Length() + 1.0 / Math.Abs(a));

            // Transverse velocity: direction h × r, magnitude |h|/r.
            transverseVelocity = Vector3d.Cross(angularMomentum, position);
            transverseVelocity = Vector3d.Normalize(transverseVelocity);
            transverseVelocity *= (angularMomentum.Length() / position.Length());

            radialVelocity = Vector3d.Normalize(position);

            // Radial speed sqrt(v² - vt²), with its sign taken from sin ν: outward after
            // periapsis, inward before, none at the apsides. A rounding below zero counts as none.
            radialVelocity *= (Math.Sqrt(Math.Max(0, speedSquared - transverseVelocity.LengthSquared())) * Math.Sign(Math.Sin(trueAnomaly)));
            velocity = transverseVelocity + radialVelocity;
        }

        /// <summary>
        /// Calculates the state vector for the given time relative to the epoch.
        /// </summary>
        /// <param name="timeSinceEpoch">Time since epoch.</param>
        public void getStateVectorAtTime(double mu, double timeSinceEpoch, out Vector3d position, out Vector3d velocity)
        {
            double meanAnomaly = getMeanAnomalyAtTime(mu, timeSinceEpoch);
            // The mean anomaly serves as the starting estimate, with tolerance 1e-7 and at most 10
            // Newton steps.
            double eccAnomaly = getEccentricAnomaly(meanAnomaly, meanAnomaly, 0.0000001, 10);
            double tAnomaly = getTrueAnomaly(mu, eccAnomaly);
            getStateVector(mu, tAnomaly, out position, out velocity);
        }

        /// <summary>
        /// This event is triggered whenever this orbit is changed.
        /// </summary>
        public event changedHandler changed
        {
            add { changedHandlers += value; }
            remove { changedHandlers -= value; }
        }

        internal void updateFromOrbit(KeplerOrbit keplerOrbit)
        {
            this.a = keplerOrbit.a;
            this.e = keplerOrbit.e;
            this.i = keplerOrbit.i;
            this.L = keplerOrbit.L;
            this.omegab = keplerOrbit.omegab;
            this.theta = keplerOrbit.theta;

            // All six elements are copied before handlers run, so they see the complete new orbit.
            // The event fires even if nothing differs.
            if (changedHandlers != null)
                changedHandlers();
        }
    }
}
