/*
 * Keeps the player's maneuvers as a doubly linked chain of Maneuver nodes headed by _first,
 * normally ordered by start time, and offers insertion, removal, reordering, lookup by time and
 * conversion to and from ManeuverData lists. Insert, append and lookup take the instance lock,
 * which is the same lock the Synchronized event accessors use. Deletion and vessel updates
 * recompute fuel from the first affected maneuver, using either the vessel's fuel mass and epoch
 * or the preceding maneuver's leftover fuel, and then raise maneuverChanged. moveManeuverUp also
 * raises it, but switches notifications off while relinking so listeners get a single event
 * carrying the head.
 */
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;
using Orbiter_Navigator.Communication;

namespace Orbiter_Navigator.Model
{
    /// <summary>
    /// List of maneuvers, description of changes done by the player on the spacecraft
    /// </summary>
    public class ManeuverList : IEnumerable
    {
        /// <summary>
        /// Head of the chain. Null means the list is empty, and every walk in this class starts
        /// here.
        /// </summary>
        private Maneuver _first = null;

        public Maneuver first
        {
            get { return _first; }
        }

        public ManeuverList()
        {
        }

        /// <summary>
        /// Insert a new maneuver at the specific time, if there is an existing one that time then that is returned
        /// </summary>
        public bool insertManeuver(double mjdSecondsStart, out Maneuver newManeuver)
        {
            // Locking on the instance stops this walk and relinking from interleaving with other
            // locked inserts, appends and lookups.
            lock (this)
            {
                if (_first == null)
                {
                    _first = newManeuver = new Maneuver(mjdSecondsStart, this);
                }
                else
                {
                    Maneuver tmp = _first;
                    Maneuver previous = null;

                    // Find the located we want to insert ourselves in
                    while (tmp != null && tmp.mjdSecondsStart <= mjdSecondsStart)
                    {
                        // When the loop ends, previous is the last maneuver starting at or before
                        // the requested time and tmp is the first one starting after it. An equal
                        // start time stops on the existing node.
                        previous = tmp;
                        tmp = tmp.next;
                    }

                    // If there is an already existing maneuver we return it and setup nothing
                    if (previous != null && previous.mjdSecondsEnd >= mjdSecondsStart)
                    {
                        // Example: with maneuvers 100–150 and 300–360, a request at 120 falls
                        // inside the first one, which is handed back with false and nothing is
                        // linked.
                        newManeuver = previous;
                        return false;
                    }

                    // With maneuvers 100–150 and 300–360, a request at 200 reaches this point with
                    // previous as the first and tmp as the second, so the new node goes between
                    // them.
                    newManeuver = new Maneuver(mjdSecondsStart, this);
                    newManeuver.previous = previous;
                    newManeuver.next = tmp;
                    // Both neighbours are relinked. With no previous, the new node starts earlier
                    // than every existing maneuver and becomes the head.
                    if (tmp != null) tmp.previous = newManeuver;
                    if (previous != null) previous.next = newManeuver;
                    else _first = newManeuver;
                }
            }
            // True only when a new Maneuver was created, including the empty-list case.
            return true;
        }

        /// <summary>
        /// Add a maneuver at the end of the list
        /// </summary>
        public Maneuver appendManeuver(double mjdSecondsStart)
        {
            // Appends after the last node whatever its start time. The node is built before the
            // lock is taken.
            Maneuver newManeuver = new Maneuver(mjdSecondsStart, this);
            lock (this)
            {
                if (_first == null)
                {
                    _first = newManeuver;
                }
                else
                {
                    Maneuver previous = _first;
                    // Walks to the tail on each call, so appending costs time proportional to the
                    // list length.
                    while (previous.next != null)
                    {
                        previous = previous.next;
                    }
                    previous.next = newManeuver;
                    newManeuver.previous = previous;
                }
            }
            return newManeuver;
        }

        public delegate void ManeuverChanged(Maneuver maneuver);

        /// <summary>
        /// Multicast delegate behind the maneuverChanged event. It is null when nobody is
        /// subscribed.
        /// </summary>
        private ManeuverChanged maneuverChangedHandlers = null;
        /// <summary>
        /// Cleared only inside moveManeuverUp, so any notification raised while links are rewritten
        /// is dropped.
        /// </summary>
        private bool notificationsEnabled = true;

        /// <summary>
        /// Event that is called whenever a maneuver is changed
        /// </summary>
        public event ManeuverChanged maneuverChanged
        {
            // Synchronized accessors lock on the instance, so subscribing and unsubscribing share
            // the lock used by lock(this) in this class.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                maneuverChangedHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                maneuverChangedHandlers -= value;
            }
        }

        internal void notifyManeuverChanged(Maneuver maneuver)
        {
            // Handlers run on the caller's thread. Nothing is called while notifications are off
            // or when no handler is attached.
            if (maneuverChangedHandlers != null && notificationsEnabled) maneuverChangedHandlers(maneuver);
        }

        /// <summary>
        /// Returns the current or next maneuver, skipping maneuvers without duration
        /// </summary>
        internal Maneuver getCurrentOrNextManeuver(double mjdSeconds)
        {
            Maneuver result;
            lock (this)
            {
                Maneuver maneuver = _first;
                // Skips maneuvers that ended at or before mjdSeconds and those with zero duration,
                // so the result may be one that has not started yet, or null. Example: A ending at
                // 150, B with zero duration and C at 300–360, queried at 200, returns C.
                while (maneuver != null && (maneuver.mjdSecondsEnd <= mjdSeconds || maneuver.duration == 0))
                {
                    maneuver = maneuver.next;
                }
                result = maneuver;
            }
            return result;
        }

        public IEnumerator GetEnumerator()
        {
            // The enumerator captures the current head and then follows next links live, without
            // taking the lock.
            return new ManeuverListEnum(_first);
        }

        /// <summary>
        /// Starts before the head: the first MoveNext yields first, and Reset returns to that
        /// position.
        /// </summary>
        public class ManeuverListEnum : IEnumerator
        {
            private Maneuver current;
            private Maneuver first;

            public ManeuverListEnum(Maneuver first)
            {
                this.current = null;
                this.first = first;
            }

            public object Current
            {
                get { return this.current; }
            }

            public bool MoveNext()
            {
                // A null current means either not started or past the end, so a MoveNext after the
                // end restarts at first.
                if (current != null)
                {
                    current = current.next;
                }
                else
                {
                    current = first;
                }

                return (current != null);
            }

            public void Reset()
            {
                current = null;
            }
        }

        /// <summary>
        /// Create a maneuver list serialisable structure
        /// </summary>
        public List<ManeuverData> GetManeuverDataList()
        {
            // Snapshot in chain order with one ManeuverData per maneuver. It is an empty list when
            // there are no maneuvers.
            List<ManeuverData> list = new List<ManeuverData>();
            Maneuver maneuver = _first;
            while (maneuver != null)
            {
                list.Add(new ManeuverData(maneuver));
                maneuver = maneuver.next;
            }
            return list;
        }

        /// <summary>
        /// Called by maneuver itself when it wants to be removed from the caller
        /// </summary>
        internal void deleteManeuver(Maneuver maneuver)
        {
            // Unlinks the node from its neighbours. Its own previous and next are left as they
            // were, and the fuel recomputation below still reads them.
            if (_first == maneuver)
            {
                _first = maneuver.next;
            }
            if (maneuver.next != null)
            {
                maneuver.next.previous = maneuver.previous;
            }
            if (maneuver.previous != null)
            {
                maneuver.previous.next = maneuver.next;
            }
            if (maneuver.next != null)
            {
                // The following maneuver's fuel continues from the previous maneuver's leftover
                // only when that maneuver ends after the vessel epoch. Otherwise it restarts from
                // the vessel's current fuel mass at its epoch.
                if (maneuver.previous != null && maneuver.previous.mjdSecondsEnd > Controller.getInstance().vessel.epoch)
                {
                    maneuver.next.updateFuelMass(maneuver.previous.getFuelLeftAfterManeuver());
                }
                else
                {
                    maneuver.next.updateFuelMass(Controller.getInstance().vessel.fuelMass, Controller.getInstance().vessel.epoch);
                }
            }
            // Reports the node before the deleted one, which is null when the head was removed.
            notifyManeuverChanged(maneuver.previous);
        }

        /// <summary>
        /// Build us from serialised structure
        /// </summary>
        internal bool buildFromManeuverDataList(List<ManeuverData> list)
        {
            // Starts from an empty chain. Any entry without a reference body discards everything
            // built so far and yields false.
            removeAllManeuvers();
            foreach (ManeuverData data in list)
            {
                Maneuver newManeuver = new Maneuver(data, this);
                if (newManeuver.referenceBody == null)
                {
                    removeAllManeuvers();
                    return false;
                }
                // Uses the private overload, which places entries by end time and never hands back
                // an existing maneuver.
                insertManeuver(newManeuver);
            }
            // Fuel is recomputed once from the head after all entries are linked. No change
            // notification is raised here.
            if (_first != null) _first.updateFuelMass(Controller.getInstance().vessel.fuelMass, Controller.getInstance().vessel.epoch);
            return true;
        }

        private void insertManeuver(Maneuver newManeuver)
        {
            if (_first == null)
            {
                _first = newManeuver;
                newManeuver.previous = null;
                newManeuver.next = null;
                return;
            }

            // Find the location to insert
            Maneuver tmp = _first;
            // Advances while both tmp and its successor end before the new start, then places the
            // node after tmp. Example: nodes ending at 150 and 350 with a new start of 200 stop at
            // the first node, and the new one goes between them. A non-empty chain never gets a
            // new head here.
            while (tmp.mjdSecondsEnd < newManeuver.mjdSecondsStart && tmp.next != null && tmp.next.mjdSecondsEnd < newManeuver.mjdSecondsStart)
            {
                tmp = tmp.next;
            }
            newManeuver.previous = tmp;
            newManeuver.next = tmp.next;
            tmp.next = newManeuver;
            if (newManeuver.next != null) newManeuver.next.previous = newManeuver;
        }

        /// <summary>
        /// Teardown maneuver chain
        /// </summary>
        internal void removeAllManeuvers()
        {
            Maneuver tmp = _first;
            while (tmp != null)
            {
                // Every link is cleared so the detached maneuvers no longer reference each other.
                Maneuver next = tmp.next;
                tmp.previous = null;
                tmp.next = null;
                tmp = next;
            }
            _first = null;
        }

        /// <summary>
        /// Returns if the list is empty or not
        /// </summary>
        internal bool isEmpty()
        {
            return _first == null;
        }

        /// <summary>
        /// Updated all maneuvers with new vessel
        /// </summary>
        internal void updateVesselData(VesselData vessel)
        {
            if (_first != null)
            {
                Maneuver itr = _first;
                Maneuver firstAhead = null;
                while (itr != null)
                {
                    // Ends as the first maneuver ending at or after the vessel epoch; fuel is
                    // recomputed from there and passed down the chain.
                    if (firstAhead == null && itr.mjdSecondsEnd >= vessel.epoch) firstAhead = itr;
                    // Every maneuver gets the new vessel, not only those after the epoch.
                    itr.vessel = vessel;
                    itr = itr.next;
                }
                // If no maneuver ends at or after the epoch, fuel is left untouched.
                if (firstAhead != null) firstAhead.updateFuelMass(vessel.fuelMass, vessel.epoch);
            }
            // Raised even for an empty list, in which case it carries null.
            notifyManeuverChanged(_first);
        }

        internal void moveManeuverUp(Maneuver maneuver)
        {
            // The head has nothing to swap with, so nothing changes and no event fires.
            if (maneuver.previous == null)
            {
                return;
            }

            notificationsEnabled = false;
            // Swaps the maneuver with its predecessor by relinking four nodes. Start times are not
            // changed.
            Maneuver previous = maneuver.previous;
            Maneuver beforePrevious = previous.previous;
            Maneuver next = maneuver.next;

            // beforePrevious -> previous -> maneuver -> next
            if (next != null) next.previous = previous;
            previous.next = next;
            maneuver.previous = beforePrevious;
            // With no maneuver before previous, the moved maneuver becomes the head.
            if (beforePrevious != null) beforePrevious.next = maneuver;
            else _first = maneuver;
            maneuver.next = previous;
            previous.previous = maneuver;

            notificationsEnabled = true;
            // One event with the head, raised after notifications are re-enabled.
            notifyManeuverChanged(_first);
        }
    }
}
