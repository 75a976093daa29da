/*
 * Connects the window's controls to the shared Controller from Controller.getInstance(), covering
 * connecting, choosing a view time between the vessel epoch and an end MJD, editing burns held in
 * the controller's ManeuverList, managing targets, and saving or loading burn lists. Controller
 * events (initialised, maneuverChanged) rebuild the combo boxes and lists. Whenever code writes a
 * control itself, it sets updatingFields so that control's change handler returns at once and the
 * value is not pushed back into the model. Burns are shown through maneuverItems, which keeps list
 * box rows and Maneuver objects at matching indexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Orbiter_Navigator.Communication;
using Orbiter_Navigator.Model;
using Orbiter_Navigator.Persistence;
using Orbiter_Navigator.Properties;
using Orbiter_Navigator.View3D;
using Orbiter_Navigator.ViewForms;

namespace Orbiter_Navigator
{
    /// <summary>
    /// Callback for delivering the result of a dialog.
    /// </summary>
    public delegate void ModalResultDelegate(DialogResult result);

    /// <summary>
    /// Main window: the 3D view of the system and the controls for every job.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// The view time as UT and as MJD in days.
        /// </summary>
        public DateTime dtCurrent;
        /// <summary>
        /// Both are read by the 3D view when it draws its time overlay; setViewTime is the only
        /// place here that sets them, and it keeps them in step.
        /// </summary>
        public double mjdCurrent;

        private Controller controller;
        private ConnectDialog connectDialog;
        /// <summary>
        /// Rebuilt in the same order as the list box rows, so a selected row index maps straight
        /// back to its Maneuver.
        /// </summary>
        private List<Maneuver> maneuverItems = new List<Maneuver>();
        /// <summary>
        /// True while code writes controls itself; the handlers check it so those writes do not
        /// feed back into the controller or the selected burn.
        /// </summary>
        private bool updatingFields;

        public MainForm()
        {
            InitializeComponent();
            // Taken on the UI thread once the controls exist, so the calculator posts its results
            // to this thread.
            controller = Controller.getInstance();
            controller.initialisedEvent += new Controller.InitialisedHandler(controller_initialised);
            controller.maneuvers.maneuverChanged += new ManeuverList.ManeuverChanged(maneuvers_maneuverChanged);
            // Every control but the connect button and status label stays disabled until a
            // connection succeeds.
            enableSystemControls(false);
        }

        private Maneuver selectedManeuver
        {
            // A SelectedIndex of -1 means no row is selected, and the result is null.
            get { return maneuverListBox.SelectedIndex >= 0 ? maneuverItems[maneuverListBox.SelectedIndex] : null; }
        }

        private double vesselEpochMJD
        {
            // The vessel epoch is held in seconds; dividing by SecondsPerDay gives it in MJD days.
            get { return controller.vessel.epoch / Constants.SecondsPerDay; }
        }

        private void enableSystemControls(bool enabled)
        {
            foreach (Control control in controlPanel.Controls)
            {
                if (control != connectButton && control != statusLabel)
                    control.Enabled = enabled;
            }
        }

        private static void setValue(NumericUpDown upDown, double value)
        {
            // The value is clamped into Minimum..Maximum first, because NumericUpDown.Value throws
            // when given a value outside that range.
            upDown.Value = Math.Max(upDown.Minimum, Math.Min(upDown.Maximum, (decimal)value));
        }

        #region connection
        internal void connectButton_Click(object sender, EventArgs e)
        {
            // The dialog is modeless, and its result comes back through connectDialog_Result. The
            // field keeps the dialog so that callback can read the host and port.
            connectDialog = new ConnectDialog(Settings.Default.host, Settings.Default.port, new ModalResultDelegate(connectDialog_Result));
            connectDialog.Show(this);
        }

        private void connectDialog_Result(DialogResult result)
        {
            if (result != DialogResult.OK)
                return;
            Settings.Default.host = connectDialog.host;
            Settings.Default.port = connectDialog.port;
            // Host and port are saved before connecting, so they are kept even when the connection
            // fails.
            Settings.Default.Save();
            // If either check fails, the controls stay disabled and only the status text changes.
            if (!controller.connect(connectDialog.host, connectDialog.port) || !controller.initialised)
            {
                statusLabel.Text = "Could not connect to " + connectDialog.host + ":" + connectDialog.port;
                return;
            }
            // The end MJD defaults to one day after the vessel epoch, clamped to the control's
            // range, so an epoch of 60000.25 gives 60001.25. Both writes are guarded so their
            // handlers do not set the view time too early.
            updatingFields = true;
            setValue(endMjdUpDown, vesselEpochMJD + 1);
            viewTimeTrackBar.Value = 0;
            updatingFields = false;
            enableSystemControls(true);
            // This is set here because the suppressed endMjdUpDown handler did not set it.
            controller.endMJD = (double)endMjdUpDown.Value;
            setViewTime(vesselEpochMJD);
            statusLabel.Text = "Connected to " + connectDialog.host + ":" + connectDialog.port + ", vessel " + controller.vessel.name;
        }

        private void controller_initialised()
        {
            updatingFields = true;
            // All three combo boxes list the bodies in controller.celBodies order, so a combo
            // index is also an index into that list.
            foreach (ComboBox comboBox in new ComboBox[] { referenceBodyComboBox, maneuverBodyComboBox, targetBodyComboBox })
            {
                comboBox.Items.Clear();
                foreach (CelBody body in controller.celBodies)
                    comboBox.Items.Add(body.name);
            }
            // If the reference body is not in the list, IndexOf returns -1 and the selection is
            // cleared.
            referenceBodyComboBox.SelectedIndex = controller.celBodies.IndexOf(controller.trajectoryReferenceBody);
            if (targetBodyComboBox.Items.Count > 0)
                targetBodyComboBox.SelectedIndex = 0;
            updatingFields = false;
            refreshManeuverList();
            refreshTargetList();
        }

        internal void updateButton_Click(object sender, EventArgs e)
        {
            // The view time goes back to the vessel epoch even when the connection is lost, and
            // the controls stay enabled.
            controller.updateSimState();
            if (!controller.connected)
                statusLabel.Text = "Connection lost";
            updatingFields = true;
            viewTimeTrackBar.Value = 0;
            updatingFields = false;
            setViewTime(vesselEpochMJD);
        }

        internal void sendButton_Click(object sender, EventArgs e)
        {
            statusLabel.Text = controller.sendManeuvers() ? "Burns and targets sent" : "Sending failed";
        }
        #endregion

        #region times
        internal void endMjdUpDown_ValueChanged(object sender, EventArgs e)
        {
            if (updatingFields)
                return;
            controller.endMJD = (double)endMjdUpDown.Value;
            // Re-running the trackbar handler places the view time at the same fraction of the new
            // span.
            viewTimeTrackBar_ValueChanged(sender, e);
        }

        internal void viewTimeTrackBar_ValueChanged(object sender, EventArgs e)
        {
            if (updatingFields)
                return;
            // The trackbar maps linearly from the vessel epoch to the end MJD. With an epoch of
            // 60000, an end of 60002 and a value of 25 out of a Maximum of 100, the view time is
            // 60000.5.
            setViewTime(vesselEpochMJD + (controller.endMJD - vesselEpochMJD) * viewTimeTrackBar.Value / viewTimeTrackBar.Maximum);
        }

        private void setViewTime(double mjd)
        {
            mjdCurrent = mjd;
            // OLE Automation day 0 is MJD 15018, so subtracting that converts MJD to an OA date.
            dtCurrent = DateTime.FromOADate(mjd - 15018.0);
            viewTimeLabel.Text = "View time " + dtCurrent.ToLongTimeString() + " " + dtCurrent.ToShortDateString();
            // Positions are recomputed before the redraw is requested, so the view draws the new
            // time.
            controller.calcPositionsMJD(mjd);
            systemView3D.Invalidate();
        }

        internal void referenceBodyComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!updatingFields && referenceBodyComboBox.SelectedIndex >= 0)
                controller.trajectoryReferenceBody = controller.celBodies[referenceBodyComboBox.SelectedIndex];
        }
        #endregion

        #region burns
        private void maneuvers_maneuverChanged(Maneuver maneuver)
        {
            refreshManeuverList();
        }

        private void refreshManeuverList()
        {
            // The selection is captured before the rows are cleared and is then restored by
            // object. If that burn is gone, IndexOf gives -1 and no row is selected.
            Maneuver selected = selectedManeuver;
            updatingFields = true;
            maneuverListBox.Items.Clear();
            maneuverItems.Clear();
            foreach (Maneuver maneuver in controller.maneuvers)
            {
                maneuverItems.Add(maneuver);
                // Labelled as the view labels the burn sections.
                maneuverListBox.Items.Add("M" + maneuverItems.Count);
            }
            maneuverListBox.SelectedIndex = maneuverItems.IndexOf(selected);
            updatingFields = false;
            refreshManeuverFields();
        }

        /// <summary>
        /// Reads the fields back from the selected burn, which may have clamped the edited value.
        /// </summary>
        private void refreshManeuverFields()
        {
            Maneuver maneuver = selectedManeuver;
            if (maneuver == null)
                return;
            // When nothing is selected the method returns early, so the fields keep their last
            // values.
            updatingFields = true;
            setValue(progradeUpDown, maneuver.progradeDeltaV);
            setValue(outwardUpDown, maneuver.orbitOutwardDeltaV);
            setValue(normalUpDown, maneuver.orbitNormalDeltaV);
            setValue(totalDeltaVUpDown, maneuver.deltaV);
            // The start is stored in seconds but shown in days.
            setValue(startMjdUpDown, maneuver.mjdSecondsStart / Constants.SecondsPerDay);
            setValue(durationUpDown, maneuver.duration);
            maneuverBodyComboBox.SelectedIndex = controller.celBodies.IndexOf(maneuver.referenceBody);
            updatingFields = false;
        }

        internal void addManeuverButton_Click(object sender, EventArgs e)
        {
            Maneuver maneuver = controller.appendManeuverAtCurrentViewMJD();
            refreshManeuverList();
            // The new burn is selected explicitly, because refreshManeuverList only restores the
            // previous selection. This also fires the selection handler, which focuses the view on
            // the new burn.
            maneuverListBox.SelectedIndex = maneuverItems.IndexOf(maneuver);
        }

        internal void maneuverListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // This returns while refreshManeuverList is resetting the rows.
            if (updatingFields || selectedManeuver == null)
                return;
            systemView3D.maneuverSelected(selectedManeuver);
            // The list index matches the M-numbered burn sections that the view draws.
            systemView3D.FocusManeuver(maneuverListBox.SelectedIndex);
            refreshManeuverFields();
        }

        internal void deleteManeuverButton_Click(object sender, EventArgs e)
        {
            if (selectedManeuver != null)
                controller.maneuvers.deleteManeuver(selectedManeuver);
            // The list is refreshed even when nothing is selected.
            refreshManeuverList();
        }

        internal void upManeuverButton_Click(object sender, EventArgs e)
        {
            if (selectedManeuver != null)
                controller.maneuvers.moveManeuverUp(selectedManeuver);
            refreshManeuverList();
        }

        /// <summary>
        /// Applies an edit of a burn field to the selected burn and shows what the burn kept.
        /// </summary>
        private void editManeuver(Action<Maneuver> edit)
        {
            // Edits are skipped while fields are written by code, so reading values back from a
            // burn does not re-apply them.
            if (updatingFields || selectedManeuver == null)
                return;
            edit(selectedManeuver);
            refreshManeuverFields();
        }

        internal void progradeUpDown_ValueChanged(object sender, EventArgs e)
        {
            editManeuver(delegate(Maneuver m) { m.progradeDeltaV = (double)progradeUpDown.Value; });
        }

        internal void outwardUpDown_ValueChanged(object sender, EventArgs e)
        {
            editManeuver(delegate(Maneuver m) { m.orbitOutwardDeltaV = (double)outwardUpDown.Value; });
        }

        internal void normalUpDown_ValueChanged(object sender, EventArgs e)
        {
            editManeuver(delegate(Maneuver m) { m.orbitNormalDeltaV = (double)normalUpDown.Value; });
        }

        internal void totalDeltaVUpDown_ValueChanged(object sender, EventArgs e)
        {
            editManeuver(delegate(Maneuver m) { m.deltaV = (double)totalDeltaVUpDown.Value; });
        }

        internal void startMjdUpDown_ValueChanged(object sender, EventArgs e)
        {
            editManeuver(delegate(Maneuver m) { m.mjdSecondsStart = (double)startMjdUpDown.Value * Constants.SecondsPerDay; });
        }

        internal void durationUpDown_ValueChanged(object sender, EventArgs e)
        {
            editManeuver(delegate(Maneuver m) { m.duration = (double)durationUpDown.Value; });
        }

        internal void maneuverBodyComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clearing the items sets the index to -1, which must not be used to look up a body.
            if (maneuverBodyComboBox.SelectedIndex >= 0)
                editManeuver(delegate(Maneuver m) { m.referenceBody = controller.celBodies[maneuverBodyComboBox.SelectedIndex]; });
        }
        #endregion

        #region targets
        private void refreshTargetList()
        {
            targetListBox.Items.Clear();
            foreach (CelBody target in controller.targets)
                targetListBox.Items.Add(target.name);
        }

        internal void addTargetButton_Click(object sender, EventArgs e)
        {
            if (targetBodyComboBox.SelectedIndex < 0)
                return;
            // Nothing stops a body from being added twice. The trajectory is recalculated after
            // each change to the targets.
            controller.targets.Add(controller.celBodies[targetBodyComboBox.SelectedIndex]);
            refreshTargetList();
            controller.recalculateTrajectory();
        }

        internal void removeTargetButton_Click(object sender, EventArgs e)
        {
            if (targetListBox.SelectedIndex < 0)
                return;
            // targetListBox rows follow controller.targets order, so the row index removes the
            // matching target.
            controller.targets.RemoveAt(targetListBox.SelectedIndex);
            refreshTargetList();
            controller.recalculateTrajectory();
        }

        internal void targetListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (targetListBox.SelectedIndex >= 0)
                systemView3D.FocusTarget(controller.targets[targetListBox.SelectedIndex]);
        }
        #endregion

        #region burn files
        const string burnFileFilter = "Burn lists (*.xml)|*.xml|All files (*.*)|*.*";

        internal void saveButton_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = burnFileFilter;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    saveManeuvers(dialog.FileName);
            }
        }

        internal void saveManeuvers(string fileName)
        {
            // File.Create overwrites an existing file, and the stream is closed before the status
            // is set.
            using (Stream stream = File.Create(fileName))
                controller.saveManeuvers(stream);
            statusLabel.Text = "Burns saved to " + fileName;
        }

        internal void loadButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = burnFileFilter;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    loadManeuvers(dialog.FileName);
            }
        }

        internal void loadManeuvers(string fileName)
        {
            bool loaded;
            // Any false result from the controller is reported as an unknown body. The burn list
            // is refreshed in both cases.
            using (Stream stream = File.OpenRead(fileName))
                loaded = controller.loadManeuvers(stream);
            statusLabel.Text = loaded ? "Burns loaded from " + fileName : "Not loaded: a burn names a body the system lacks";
            refreshManeuverList();
        }
        #endregion

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The controller is told the application is closing before Controller.exit is called.
            controller.applicationClosing();
            Controller.exit();
        }
    }
}
