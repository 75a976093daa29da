using System.Windows.Forms;

namespace Orbiter_Navigator
{
    partial class MainForm
    {
        internal View3D.SystemView3D systemView3D;
        internal Panel controlPanel;
        internal Button connectButton;
        internal Button updateButton;
        internal Button sendButton;
        internal Button saveButton;
        internal Button loadButton;
        internal NumericUpDown endMjdUpDown;
        internal TrackBar viewTimeTrackBar;
        internal Label viewTimeLabel;
        internal ComboBox referenceBodyComboBox;
        internal ListBox maneuverListBox;
        internal Button addManeuverButton;
        internal Button deleteManeuverButton;
        internal Button upManeuverButton;
        internal NumericUpDown progradeUpDown;
        internal NumericUpDown outwardUpDown;
        internal NumericUpDown normalUpDown;
        internal NumericUpDown totalDeltaVUpDown;
        internal NumericUpDown startMjdUpDown;
        internal NumericUpDown durationUpDown;
        internal ComboBox maneuverBodyComboBox;
        internal ListBox targetListBox;
        internal ComboBox targetBodyComboBox;
        internal Button addTargetButton;
        internal Button removeTargetButton;
        internal Label statusLabel;

        private void InitializeComponent()
        {
            this.systemView3D = new View3D.SystemView3D();
            this.controlPanel = new Panel();
            this.connectButton = new Button();
            this.updateButton = new Button();
            this.sendButton = new Button();
            this.saveButton = new Button();
            this.loadButton = new Button();
            this.endMjdUpDown = new NumericUpDown();
            this.viewTimeTrackBar = new TrackBar();
            this.viewTimeLabel = new Label();
            this.referenceBodyComboBox = new ComboBox();
            this.maneuverListBox = new ListBox();
            this.addManeuverButton = new Button();
            this.deleteManeuverButton = new Button();
            this.upManeuverButton = new Button();
            this.progradeUpDown = new NumericUpDown();
            this.outwardUpDown = new NumericUpDown();
            this.normalUpDown = new NumericUpDown();
            this.totalDeltaVUpDown = new NumericUpDown();
            this.startMjdUpDown = new NumericUpDown();
            this.durationUpDown = new NumericUpDown();
            this.maneuverBodyComboBox = new ComboBox();
            this.targetListBox = new ListBox();
            this.targetBodyComboBox = new ComboBox();
            this.addTargetButton = new Button();
            this.removeTargetButton = new Button();
            this.statusLabel = new Label();
            this.controlPanel.SuspendLayout();
            this.SuspendLayout();
            //
            // systemView3D
            //
            this.systemView3D.BackColor = System.Drawing.Color.Black;
            this.systemView3D.Dock = DockStyle.Fill;
            this.systemView3D.Name = "systemView3D";
            //
            // buttons of the connection and the burn file
            //
            setupButton(this.connectButton, "Connect", 10, 10, this.connectButton_Click);
            setupButton(this.updateButton, "Update", 100, 10, this.updateButton_Click);
            setupButton(this.sendButton, "Send", 190, 10, this.sendButton_Click);
            setupButton(this.saveButton, "Save", 10, 40, this.saveButton_Click);
            setupButton(this.loadButton, "Load", 100, 40, this.loadButton_Click);
            //
            // times
            //
            addLabel("End MJD", 10, 77);
            setupUpDown(this.endMjdUpDown, 100, 75, 0, 100000, 4, this.endMjdUpDown_ValueChanged);
            this.viewTimeLabel.Location = new System.Drawing.Point(10, 105);
            this.viewTimeLabel.Size = new System.Drawing.Size(280, 15);
            this.viewTimeLabel.Text = "View time";
            this.viewTimeTrackBar.Location = new System.Drawing.Point(10, 122);
            this.viewTimeTrackBar.Size = new System.Drawing.Size(280, 30);
            this.viewTimeTrackBar.Maximum = 1000;
            this.viewTimeTrackBar.TickFrequency = 100;
            this.viewTimeTrackBar.ValueChanged += new System.EventHandler(this.viewTimeTrackBar_ValueChanged);
            //
            // trajectory reference body
            //
            addLabel("Reference", 10, 172);
            setupComboBox(this.referenceBodyComboBox, 100, 170, this.referenceBodyComboBox_SelectedIndexChanged);
            //
            // burns
            //
            addLabel("Burns", 10, 200);
            this.maneuverListBox.Location = new System.Drawing.Point(10, 218);
            this.maneuverListBox.Size = new System.Drawing.Size(180, 82);
            this.maneuverListBox.SelectedIndexChanged += new System.EventHandler(this.maneuverListBox_SelectedIndexChanged);
            setupButton(this.addManeuverButton, "Add", 200, 218, this.addManeuverButton_Click);
            setupButton(this.deleteManeuverButton, "Delete", 200, 246, this.deleteManeuverButton_Click);
            setupButton(this.upManeuverButton, "Up", 200, 274, this.upManeuverButton_Click);
            addLabel("Prograde m/s", 10, 312);
            setupUpDown(this.progradeUpDown, 130, 310, -100000, 100000, 2, this.progradeUpDown_ValueChanged);
            addLabel("Outward m/s", 10, 340);
            setupUpDown(this.outwardUpDown, 130, 338, -100000, 100000, 2, this.outwardUpDown_ValueChanged);
            addLabel("Normal m/s", 10, 368);
            setupUpDown(this.normalUpDown, 130, 366, -100000, 100000, 2, this.normalUpDown_ValueChanged);
            addLabel("Total Δv m/s", 10, 396);
            setupUpDown(this.totalDeltaVUpDown, 130, 394, 0, 100000, 2, this.totalDeltaVUpDown_ValueChanged);
            addLabel("Start MJD", 10, 424);
            setupUpDown(this.startMjdUpDown, 130, 422, 0, 100000, 6, this.startMjdUpDown_ValueChanged);
            addLabel("Duration s", 10, 452);
            setupUpDown(this.durationUpDown, 130, 450, 0, 1000000, 2, this.durationUpDown_ValueChanged);
            addLabel("Body", 10, 480);
            setupComboBox(this.maneuverBodyComboBox, 130, 478, this.maneuverBodyComboBox_SelectedIndexChanged);
            //
            // targets
            //
            addLabel("Targets", 10, 512);
            this.targetListBox.Location = new System.Drawing.Point(10, 530);
            this.targetListBox.Size = new System.Drawing.Size(180, 56);
            this.targetListBox.SelectedIndexChanged += new System.EventHandler(this.targetListBox_SelectedIndexChanged);
            setupComboBox(this.targetBodyComboBox, 10, 592, null);
            setupButton(this.addTargetButton, "Add", 200, 590, this.addTargetButton_Click);
            setupButton(this.removeTargetButton, "Remove", 200, 530, this.removeTargetButton_Click);
            //
            // status
            //
            this.statusLabel.Location = new System.Drawing.Point(10, 625);
            this.statusLabel.Size = new System.Drawing.Size(280, 45);
            this.statusLabel.Text = "Not connected";
            //
            // controlPanel
            //
            this.controlPanel.Controls.AddRange(new Control[] {
                this.connectButton, this.updateButton, this.sendButton, this.saveButton, this.loadButton,
                this.endMjdUpDown, this.viewTimeLabel, this.viewTimeTrackBar, this.referenceBodyComboBox,
                this.maneuverListBox, this.addManeuverButton, this.deleteManeuverButton, this.upManeuverButton,
                this.progradeUpDown, this.outwardUpDown, this.normalUpDown, this.totalDeltaVUpDown,
                this.startMjdUpDown, this.durationUpDown, this.maneuverBodyComboBox,
                this.targetListBox, this.targetBodyComboBox, this.addTargetButton, this.removeTargetButton,
                this.statusLabel });
            this.controlPanel.Dock = DockStyle.Right;
            this.controlPanel.Width = 300;
            //
            // MainForm
            //
            this.ClientSize = new System.Drawing.Size(1100, 680);
            this.Controls.Add(this.systemView3D);
            this.Controls.Add(this.controlPanel);
            this.Text = "Orbiter Navigator";
            this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
            this.controlPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private void addLabel(string text, int x, int y)
        {
            Label label = new Label();
            label.Text = text;
            label.Location = new System.Drawing.Point(x, y);
            label.AutoSize = true;
            this.controlPanel.Controls.Add(label);
        }

        private static void setupButton(Button button, string text, int x, int y, System.EventHandler click)
        {
            button.Text = text;
            button.Location = new System.Drawing.Point(x, y);
            button.Size = new System.Drawing.Size(85, 24);
            button.Click += click;
        }

        private static void setupUpDown(NumericUpDown upDown, int x, int y, decimal minimum, decimal maximum, int decimalPlaces, System.EventHandler valueChanged)
        {
            upDown.Location = new System.Drawing.Point(x, y);
            upDown.Size = new System.Drawing.Size(150, 20);
            upDown.Minimum = minimum;
            upDown.Maximum = maximum;
            upDown.DecimalPlaces = decimalPlaces;
            upDown.ValueChanged += valueChanged;
        }

        private static void setupComboBox(ComboBox comboBox, int x, int y, System.EventHandler selectedIndexChanged)
        {
            comboBox.Location = new System.Drawing.Point(x, y);
            comboBox.Size = new System.Drawing.Size(150, 21);
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            if (selectedIndexChanged != null)
                comboBox.SelectedIndexChanged += selectedIndexChanged;
        }
    }
}
