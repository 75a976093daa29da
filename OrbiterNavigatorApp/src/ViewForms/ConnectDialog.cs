/*
 * Modeless dialog that edits a host and a port and reports OK or Cancel through a callback; the
 * owner reads host and port during that callback.
 */
using System;
using System.Windows.Forms;

namespace Orbiter_Navigator.ViewForms
{
    /// <summary>
    /// Asks for the simulator's host and port. Shown modeless; the result goes to the owner through
    /// a ModalResultDelegate, so no modal loop stalls the simulator.
    /// </summary>
    public class ConnectDialog : Form
    {
        internal TextBox hostTextBox;
        internal NumericUpDown portUpDown;
        internal Button okButton;
        internal Button cancelButton;
        private ModalResultDelegate resultDelegate;

        public ConnectDialog(string host, int port, ModalResultDelegate resultDelegate)
        {
            InitializeComponent();
            this.resultDelegate = resultDelegate;
            hostTextBox.Text = host;
            // Throws if port is outside the 1–65535 range set in InitializeComponent, which must
            // run first.
            portUpDown.Value = port;
        }

        public string host { get { return hostTextBox.Text; } }

        public int port { get { return (int)portUpDown.Value; } }

        private void InitializeComponent()
        {
            Label hostLabel = new Label();
            Label portLabel = new Label();
            this.hostTextBox = new TextBox();
            this.portUpDown = new NumericUpDown();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            hostLabel.Text = "Host";
            hostLabel.Location = new System.Drawing.Point(12, 15);
            hostLabel.AutoSize = true;
            portLabel.Text = "Port";
            portLabel.Location = new System.Drawing.Point(12, 45);
            portLabel.AutoSize = true;
            this.hostTextBox.Location = new System.Drawing.Point(60, 12);
            this.hostTextBox.Size = new System.Drawing.Size(160, 20);
            this.portUpDown.Location = new System.Drawing.Point(60, 42);
            this.portUpDown.Size = new System.Drawing.Size(80, 20);
            this.portUpDown.Minimum = 1;
            this.portUpDown.Maximum = 65535;
            this.okButton.Text = "OK";
            this.okButton.Location = new System.Drawing.Point(60, 75);
            this.okButton.Click += new EventHandler(this.okButton_Click);
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Location = new System.Drawing.Point(145, 75);
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(235, 110);
            this.Controls.AddRange(new Control[] { hostLabel, portLabel, this.hostTextBox, this.portUpDown, this.okButton, this.cancelButton });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Connect";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // The callback runs before Close, so the owner can still read host and port from the
            // open controls.
            resultDelegate(DialogResult.OK);
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            resultDelegate(DialogResult.Cancel);
            Close();
        }
    }
}
