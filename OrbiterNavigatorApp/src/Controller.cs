/*
 * Single application-wide coordinator that loads simulation state from the connector into the body
 * tree, vessel and maneuver list, and drives the trajectory calculator over them. connect and
 * updateSimState stop the background calculation before replacing its inputs, then hand the
 * calculator the system tree and vessel and move all body positions and the trajectory's view
 * point to the vessel's epoch. View and end times come in as MJD days and are kept or passed on in
 * seconds. celBodies is a flat breadth-first copy of the tree, used when a new maneuver picks its
 * reference body.
 */
using System;
using System.Collections.Generic;
using Orbiter_Navigator.Communication;
using Orbiter_Navigator.Model;
using Orbiter_Navigator.VectorMath;
using Orbiter_Navigator.Persistence;
using System.Xml.Serialization;
using System.IO;

namespace Orbiter_Navigator {
    class Controller {
        /// <summary>
        /// Created lazily by getInstance and cleared by exit, so the next getInstance starts with
        /// empty state.
        /// </summary>
        static Controller instance = null;

        public CelBody systemTree;
        public VesselData vessel;
        public Trajectory trajectory;
        TrajectoryCalculator trajectoryCalc;
        CelBody _trajectoryReferenceBody;
        double currentViewMJDSeconds;
        double _endMJD;
        /// <summary>
        /// Setting it recalculates up to the current end time; connect writes the backing field
        /// directly, which skips that recalculation.
        /// </summary>
        public CelBody trajectoryReferenceBody {
            get { return _trajectoryReferenceBody; }
            set { _trajectoryReferenceBody = value;
                trajectoryCalc.recalculate(_endMJD * Constants.SecondsPerDay);
            }
        }

        OrbiterConnector orbConnect = new OrbiterConnector();
        public bool connected { get { return orbConnect.connected; } }

        public bool initialised { get { return (systemTree != null && vessel != null); } }

        public delegate void InitialisedHandler();
        public event InitialisedHandler initialisedEvent;

        public ManeuverList maneuvers;
        public List<CelBody> celBodies = new List<CelBody>();
        public List<CelBody> targets = new List<CelBody>();

        private Controller() {
            trajectory = new Trajectory();
            maneuvers = new ManeuverList();
            trajectoryCalc = new TrajectoryCalculator(TrajectoryCalculator.PropagationMethod.RungeKutta4, trajectory, maneuvers);
        }

        public static Controller getInstance() {
            if (instance == null) {
                instance = new Controller();
            }
            return instance;
        }

        public static void exit() {
            getInstance().trajectoryCalc.stopCalculation();
            getInstance().orbConnect.disconnect();
            instance = null;
        }

        /// <summary>
        /// Clears maneuvers and targets, reconnects, then loads the body tree, vessel, maneuvers
        /// and targets in that order; when the vessel arrives, a null maneuver or target reply is
        /// taken as an empty list and target names are resolved against the new tree.
        /// </summary>
        public bool connect(string host, int port) {
            // The calculation thread must be stopped before the data it reads is replaced.
            trajectoryCalc.stopCalculation();
            maneuvers.removeAllManeuvers();
            targets.Clear();
            orbConnect.host = host;
            orbConnect.port = port;
            orbConnect.disconnect();
            bool con = orbConnect.connect();
            if (con) {
                systemTree = CelBody.createFromCelBodyData(orbConnect.getSolarSystemData());
                if (systemTree != null) {
                    systemTree.calcStateVectorRecursive(systemTree.orbitEpoch);
                }
                createCelBodiesList();
                vessel = orbConnect.getFocusVesselData();
                if (vessel != null) {
                    trajectoryCalc.systemTree = systemTree;
                    _trajectoryReferenceBody = systemTree.getById(vessel.celBodyId);
                    trajectoryCalc.vessel = vessel;
                    // The epoch is in seconds and calcPositionsMJD takes days, e.g. 5,184,043,200
                    // s becomes 60000.5.
                    calcPositionsMJD(vessel.epoch / Constants.SecondsPerDay);
                    maneuvers.buildFromManeuverDataList(orbConnect.getManeuverData() ?? new List<ManeuverData>());
                    List<String> tlist = orbConnect.getTargetList() ?? new List<string>();
                    targets.Clear();
                    foreach (string name in tlist) {
                        targets.Add(systemTree.getByName(name));
                    }
                }
                // A reply that did not arrive drops the connection, and the connect fails.
                con = orbConnect.connected;
                if (con && initialisedEvent != null) { initialisedEvent(); }
            }
            return con;
        }

        public void updateSimState() {
            if (orbConnect.connected) {
                trajectoryCalc.stopCalculation();    // stop the trajectory calculation thread
                // A reply that did not arrive leaves the tree and the vessel as they were.
                CelBodyData systemData = orbConnect.getSolarSystemData();
                if (systemData != null) systemTree.updateFromCelBodyDataRecursive(systemData);
                vessel = orbConnect.getFocusVesselData() ?? vessel;
                if (vessel != null) {
                    trajectoryCalc.systemTree = systemTree;
                    trajectoryCalc.vessel = vessel;
                    recalculateTrajectory();
                    calcPositionsMJD(vessel.epoch / Constants.SecondsPerDay);
                    maneuvers.updateVesselData(vessel);
                }
            }
        }

        /// <summary>
        /// Stores the view time in seconds for appendManeuverAtCurrentViewMJD, moves every body to
        /// that time and updates the trajectory's interpolated position.
        /// </summary>
        public void calcPositionsMJD(double mjd) {
            currentViewMJDSeconds = mjd * Constants.SecondsPerDay;
            if (systemTree != null) {
                systemTree.calcStateVectorRecursive(currentViewMJDSeconds);
            }
            trajectory.setViewTimeMJDSeconds(currentViewMJDSeconds);
        }

        public double endMJD {
            get {
                return _endMJD;
            }
            // Takes MJD days; e.g. 60001.5 is passed to the calculator as 5,184,129,600 s.
            set {
                _endMJD = value;
                trajectoryCalc.recalculate(value * Constants.SecondsPerDay);
            }
        }

        /// <summary>
        /// Sends maneuvers first, then target names; the &amp;&amp; skips the target list when the
        /// maneuver send already failed, and the result is false without a connection.
        /// </summary>
        public bool sendManeuvers() {
            bool res = false;
            if (orbConnect.connected) {
                res = orbConnect.sendManeuverData(maneuvers);
                List<string> ltargets = new List<string>();
                foreach (CelBody body in targets) {
                    ltargets.Add(body.name);
                }
                res = res && orbConnect.sendTargetList(ltargets);
            }
            return res;
        }

        /// <summary>
        /// Breadth-first flattening: Count is read again on each pass, so children appended by
        /// earlier passes are visited too, giving the root first, then its children, then
        /// grandchildren.
        /// </summary>
        private void createCelBodiesList() {
            celBodies.Clear();
            if (systemTree != null) {
                celBodies.Add(systemTree);
                for (int i = 0; celBodies.Count > i; i++) {
                    celBodies.AddRange(celBodies[i].children);
                }
            }
        }

        #region Controller function calls
        internal void recalculateTrajectory() {
            trajectoryCalc.recalculate(endMJD * Constants.SecondsPerDay);
        }

        internal void saveManeuvers(System.IO.Stream stream) {
            OrbiterNavigatorManeuverFileV1 onf = new OrbiterNavigatorManeuverFileV1();
            onf.maneuvers = maneuvers.GetManeuverDataList();
            XmlSerializer serializer = new XmlSerializer(typeof(OrbiterNavigatorManeuverFileV1));
            serializer.Serialize(stream, onf);
        }

        /// <summary>
        /// Rebuilds the maneuver list from a saved file and recalculates; the result reports the
        /// rebuild only, and deserialization errors reach the caller.
        /// </summary>
        internal bool loadManeuvers(System.IO.Stream stream) {
            bool res;
            XmlSerializer deserializer = new XmlSerializer(typeof(OrbiterNavigatorManeuverFileV1));
            OrbiterNavigatorManeuverFileV1 onf = (OrbiterNavigatorManeuverFileV1)deserializer.Deserialize(stream);
            res = maneuvers.buildFromManeuverDataList(onf.maneuvers);
            recalculateTrajectory();
            return res;
        }

        /// <summary>
        /// Stops the calculation and inserts a maneuver at the current view time. The vessel's
        /// absolute position is its reference-relative position plus the reference body's position;
        /// the scan runs from the end of the breadth-first list, so the deepest bodies are tried
        /// first, and the first body whose soi exceeds its distance to that position becomes the
        /// maneuver's reference body.
        /// </summary>
        internal Maneuver appendManeuverAtCurrentViewMJD() {
            trajectoryCalc.stopCalculation();
            Maneuver mnv;
            if (maneuvers.insertManeuver(currentViewMJDSeconds, out mnv)) {
                Vector3d refBodyPos = trajectory.currentViewPosition + trajectory.referenceBody.position;
                if (refBodyPos != null) {
                    for (int i = celBodies.Count - 1; i >= 0; i--) {
                        CelBody body = celBodies[i];
                        if (body.soi > (refBodyPos - body.position).Length()) {
                            mnv.referenceBody = body;
                            break;
                        }
                    }
                }
            }
            return mnv;
        }
        #endregion

        /// <summary>
        /// Unlike exit, only stops the calculation and leaves the connection and instance in place.
        /// </summary>
        internal void applicationClosing() {
            trajectoryCalc.stopCalculation();
        }
    }
}
