using System;
using System.Windows.Forms;

namespace Orbiter_Navigator
{
    /// <summary>
    /// Start of the navigator, standalone through Main or inside the simulator, whose plug-in sets
    /// the properties and calls Init and Open.
    /// </summary>
    public static class Program
    {
        public static IntPtr CreateDialogFunction { get; set; }
        public static IntPtr CloseDialogFunction { get; set; }
        public static IntPtr Wrapper { get; set; }

        [STAThread]
        static void Main()
        {
            Init();
            Application.Run(new MainForm());
        }

        public static void Init()
        {
            Application.EnableVisualStyles();
        }

        /// <summary>
        /// Shows a new main window; the host's message loop runs it.
        /// </summary>
        public static void Open()
        {
            new MainForm().Show();
        }
    }
}
