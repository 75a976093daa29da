/*
 * Models one engine burn in a chain of planned burns, converting between delta-v, burn duration
 * and fuel with the rocket equation, where ISP acts as exhaust velocity and mass flow is
 * thrust/ISP. Maneuvers form a doubly linked list through previous and next, and the code keeps at
 * least 0.01 s between one burn's end and the next one's start. Editing a burn recomputes its end
 * time, then hands its leftover fuel to the next maneuver, which recomputes itself the same way,
 * so a change ripples down the chain. Public setters report to the owning ManeuverList, while the
 * internal recomputation passes stay silent.
 */
using System;
using Orbiter_Navigator.VectorMath;
using Orbiter_Navigator.Communication;

namespace Orbiter_Navigator.Model
{
	public class Maneuver
	{
		#region Fields and Properties
		double _mjdSecondsStart, _mjdSecondsEnd;
		CelBody _referenceBody;
		VesselData _vessel;
		double vesselFuelMass;
		double vesselMass;
		public Vector3d ThrustDir = new Vector3d();
		Vector3d _deltaVVec = new Vector3d();
		Maneuver _previous, _next;
		ManeuverList maneuverList;

		public double mjdSecondsStart
		{
			get
			{
				return _mjdSecondsStart;
			}
			set
			{
				// Clamps the new start into the gap after the previous burn and before the next
				// one, then shifts the end by the same amount so the duration stays unchanged.
				if (previous != null && previous.mjdSecondsEnd >= value)
					value = previous.mjdSecondsEnd + 0.01;
				if (next != null && next.mjdSecondsStart <= value + duration)
					value = next.mjdSecondsStart - duration - 0.01;
				_mjdSecondsEnd = value + (_mjdSecondsEnd - _mjdSecondsStart);
				_mjdSecondsStart = value;
				maneuverList.notifyManeuverChanged(this);
			}
		}

		public double mjdSecondsEnd
		{
			get
			{
				return _mjdSecondsEnd;
			}
			set
			{
				if (next != null && next.mjdSecondsStart <= value)
					value = next.mjdSecondsStart - 0.01;
				// Rocket equation for the new burn length: fuel burned = (end - start)·thrust/ISP,
				// and deltaV = ISP·ln(m0 / (m0 - burned)).
				double deltaV = _vessel.mainEngineISP * Math.Log(vesselMass / (vesselMass - (value - mjdSecondsStart) * _vessel.mainEngineThrust / _vessel.mainEngineISP));
				// Keeps the thrust direction and only rescales it; a zero vector defaults to pure
				// prograde (y), and so does the thrust direction.
				if (_deltaVVec.Length() > 0)
					_deltaVVec *= deltaV / _deltaVVec.Length();
				else
				{
					_deltaVVec.y = deltaV;
					_deltaVVec.x = _deltaVVec.z = 0;
					ThrustDir = new Vector3d(0, Math.Sign(deltaV), 0);
				}
				_mjdSecondsEnd = value;
				// Leftover fuel depends on the duration, so the next burn is rebased on the new
				// value.
				if (_next != null)
					_next.updateFuelMass(getFuelLeftAfterManeuver());
				maneuverList.notifyManeuverChanged(this);
			}
		}

		public double duration
		{
			get
			{
				return _mjdSecondsEnd - _mjdSecondsStart;
			}
			set
			{
				// Negative durations are ignored; going through mjdSecondsEnd recomputes delta-v
				// from the new length.
				if (value >= 0)
					mjdSecondsEnd = _mjdSecondsStart + value;
			}
		}

		public CelBody referenceBody
		{
			get
			{
				return _referenceBody;
			}
			set
			{
				_referenceBody = value;
				maneuverList.notifyManeuverChanged(this);
			}
		}

		public double deltaV
		{
			get
			{
				return _deltaVVec.Length();
			}
			set
			{
				// Rescales the existing vector to the new magnitude and keeps its direction; an
				// empty vector becomes pure prograde with a matching thrust direction.
				if (_deltaVVec.Length() > 0)
					_deltaVVec *= value / _deltaVVec.Length();
				else
				{
					_deltaVVec.y = value;
					_deltaVVec.x = _deltaVVec.z = 0;
					ThrustDir = new Vector3d(0, Math.Sign(value), 0);
				}
				updateMJDEndForDeltaV();
			}
		}

		public double progradeDeltaV
		{
			get
			{
				return _deltaVVec.y;
			}
			set
			{
				_deltaVVec.y = value;
				// Changing one component also turns the burn, so ThrustDir is reset to the unit
				// vector of the new delta-v.
				ThrustDir = Vector3d.Normalize(_deltaVVec);
				updateMJDEndForDeltaV();
			}
		}

		public double orbitOutwardDeltaV
		{
			get
			{
				return _deltaVVec.x;
			}
			set
			{
				_deltaVVec.x = value;
				ThrustDir = Vector3d.Normalize(_deltaVVec);
				updateMJDEndForDeltaV();
			}
		}


		public double orbitNormalDeltaV
		{
			get
			{
				return _deltaVVec.z;
			}
			set
			{
				_deltaVVec.z = value;
				ThrustDir = Vector3d.Normalize(_deltaVVec);
				updateMJDEndForDeltaV();
			}
		}

		/// <summary>
		/// Derives the burn end from delta-v by inverting the rocket equation: duration =
		/// ISP·m0/thrust·(1 − e^(−dv/ISP)). Example: ISP 3000, thrust 30000, m0 10000 and dv =
		/// 3000·ln 2 give a mass ratio of 2 and 500 s. notify is false during fuel propagation, so
		/// only the directly edited maneuver notifies the list.
		/// </summary>
		private void updateMJDEndForDeltaV(bool notify)
		{
			if (deltaV == 0)
				_mjdSecondsEnd = mjdSecondsStart;
			else
			{
				double massRatio = Math.Exp(deltaV / _vessel.mainEngineISP);
				_mjdSecondsEnd = mjdSecondsStart + _vessel.mainEngineISP * vesselMass / _vessel.mainEngineThrust * (1 - 1 / massRatio);
			}
			// If the burn would run into the next one, it is cut to end 0.01 s before it. Delta-v
			// is then reduced to what the shorter burn yields, or set to zero if no time is left.
			if (_next != null && _mjdSecondsEnd >= _next.mjdSecondsStart)
			{
				_mjdSecondsEnd = _next.mjdSecondsStart - 0.01;
				if (_mjdSecondsEnd < _mjdSecondsStart)
				{
					_deltaVVec = Vector3d.Zero;
					_mjdSecondsEnd = mjdSecondsStart;
				}
				else
					_deltaVVec = Vector3d.Normalize(_deltaVVec) * _vessel.mainEngineISP * Math.Log(vesselMass / (vesselMass - _vessel.mainEngineThrust / _vessel.mainEngineISP * (_mjdSecondsEnd - _mjdSecondsStart)));
			}
			if (_next != null)
				_next.updateFuelMass(getFuelLeftAfterManeuver());
			if (notify)
				maneuverList.notifyManeuverChanged(this);
		}

		private void updateMJDEndForDeltaV()
		{
			updateMJDEndForDeltaV(true);
		}

		public VesselData vessel
		{
			get
			{
				return _vessel;
			}
			set
			{
				_vessel = value;
			}
		}

		public Maneuver previous
		{
			get
			{
				return _previous;
			}
			set
			{
				// Pushes this burn after the new predecessor and takes the predecessor's leftover
				// fuel as its starting fuel; with no predecessor, it starts from the vessel's
				// current fuel.
				if (value != null)
				{
					if (mjdSecondsStart < value.mjdSecondsEnd)
						mjdSecondsStart = value.mjdSecondsEnd + 0.01;
					updateFuelMass(value.getFuelLeftAfterManeuver());
				}
				else
					updateFuelMass(_vessel.fuelMass);
				_previous = value;
			}
		}

		public Maneuver next
		{
			get
			{
				return _next;
			}
			set
			{
				_next = value;
				// When the new successor starts within 0.01 s of this burn's end, the burn keeps
				// its delta-v-derived duration but slides earlier to end 0.01 s before it. If that
				// runs into the previous burn, the start is pinned there and delta-v shrinks to
				// fit.
				if (value != null && _mjdSecondsEnd + 0.01 >= value.mjdSecondsStart)
				{
					double massRatio = Math.Exp(deltaV / _vessel.mainEngineISP);
					double duration = _vessel.mainEngineISP * vesselMass / _vessel.mainEngineThrust * (1 - 1 / massRatio);
					_mjdSecondsEnd = value.mjdSecondsStart - 0.01;
					_mjdSecondsStart = _mjdSecondsEnd - duration;
					if (previous != null && _mjdSecondsStart <= previous.mjdSecondsEnd + 0.01)
					{
						_mjdSecondsStart = previous.mjdSecondsEnd + 0.01;
						_deltaVVec = Vector3d.Normalize(_deltaVVec) * _vessel.mainEngineISP * Math.Log(vesselMass / (vesselMass - _vessel.mainEngineThrust / _vessel.mainEngineISP * (_mjdSecondsEnd - _mjdSecondsStart)));
					}
				}
			}
		}

		internal double getFuelLeftAfterManeuver()
		{
			// A zero-length burn uses no fuel.
			if (_mjdSecondsStart >= _mjdSecondsEnd)
				return vesselFuelMass;

			return vesselFuelMass - _vessel.mainEngineThrust / _vessel.mainEngineISP * (_mjdSecondsEnd - mjdSecondsStart);
		}

		public int index
		{
			get
			{
				// Counts predecessors by walking back, so the first maneuver has index 0 and the
				// cost grows with position in the chain.
				int num = 0;
				for (Maneuver m = previous; m != null; m = m.previous)
					num++;
				return num;
			}
		}
		#endregion

		#region Enums
		public enum ManeuverType
		{ RELATIVE_VECTOR }
		#endregion

		public Maneuver()
		{
		}

		public Maneuver(double mjdSeconds, ManeuverList maneuverList)
		{
			this.maneuverList = maneuverList;
			_vessel = Controller.getInstance().vessel;
			// Fuel and mass are taken from the controller's vessel here; updateFuelMass replaces
			// them once the maneuver is linked behind another.
			vesselFuelMass = _vessel.fuelMass;
			vesselMass = _vessel.emptyMass + vesselFuelMass;
			_referenceBody = Controller.getInstance().systemTree;
			_mjdSecondsStart = _mjdSecondsEnd = mjdSeconds;
		}

		public Maneuver(ManeuverData maneuverData, ManeuverList maneuverList)
		{
			this.maneuverList = maneuverList;
			_vessel = Controller.getInstance().vessel;
			vesselFuelMass = _vessel.fuelMass;
			vesselMass = _vessel.emptyMass + vesselFuelMass;
			// Stored times are in days and converted to seconds; the end is taken as stored rather
			// than recomputed from delta-v.
			_mjdSecondsStart = _mjdSecondsEnd = maneuverData.mjdStart * Constants.SecondsPerDay;
			ThrustDir = maneuverData.thrustDir;
			_deltaVVec = maneuverData.thrustDir * maneuverData.deltaV;
			_mjdSecondsEnd = maneuverData.mjdEnd * Constants.SecondsPerDay;
			_referenceBody = Controller.getInstance().systemTree.getByName(maneuverData.refBodyName);
		}

		internal Vector3d getAccelerationAtMjd(double mjdSeconds)
		{
			// Mass falls linearly from the starting mass by thrust/ISP per second after the start,
			// so the acceleration grows through the burn.
			double mass = vesselMass - _vessel.mainEngineThrust / _vessel.mainEngineISP * (mjdSeconds - mjdSecondsStart);
			return ThrustDir * (_vessel.mainEngineThrust / mass);
		}

		internal double getFuelAtMjd(double mjdSeconds)
		{
			return vesselFuelMass - _vessel.mainEngineThrust / _vessel.mainEngineISP * (mjdSeconds - mjdSecondsStart);
		}

		public Maneuver Clone()
		{
			// The links are cleared so the copy is detached from the chain.
			Maneuver clone = (Maneuver)this.MemberwiseClone();
			clone._previous = null;
			clone._next = null;
			return clone;
		}

		internal void updateFuelMass(double fuelMass)
		{
			vesselFuelMass = fuelMass;
			vesselMass = _vessel.emptyMass + fuelMass;
			// The end is recomputed without notifying, since this runs during fuel propagation.
			updateMJDEndForDeltaV(false);
		}

		internal void updateFuelMass(double fuelMass, double mjdSeconds)
		{
			// Takes a fuel value measured at a given time. Inside this burn, it adds back the fuel
			// burned since the start to recover the starting mass (100 s in at 10 kg/s adds 1000
			// kg). After this burn, the value is passed to the next maneuver, or dropped if there
			// is none. Before the start, it is used as the starting fuel.
			double massBefore = vessel.emptyMass + fuelMass;
			double timeAfterStart = (mjdSeconds - mjdSecondsStart);
			if (timeAfterStart > 0)
			{
				if (timeAfterStart < duration)
				{
					vesselMass = massBefore + _vessel.mainEngineThrust / _vessel.mainEngineISP * timeAfterStart;
					vesselFuelMass = vesselMass - vessel.emptyMass;
					updateMJDEndForDeltaV(false);
					return;
				}
				else if (next != null)
					next.updateFuelMass(fuelMass, mjdSeconds);
			}
			else
				updateFuelMass(fuelMass);
		}
	}
}
