using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Orbiter_Navigator;
using Simulator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrbiterNavigator.Tests
{
    /// <summary>
    /// The simulator stand-in on 127.0.0.1 at a free port, serving a private copy of its data files.
    /// </summary>
    public sealed class TestSimulator : IDisposable
    {
        public readonly string dataDirectory = Path.Combine(Path.GetTempPath(), "navigator-test-" + Guid.NewGuid().ToString("N"));
        public readonly SimulatorServer server;

        public TestSimulator()
        {
            useThreadPoolContext();
            Directory.CreateDirectory(dataDirectory);
            foreach (string name in new[] { "system.xml", "vessel.xml", "maneuvers.xml", "targets.xml" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(dataDirectory, name));
            server = new SimulatorServer(dataDirectory, 0);
            server.Start();
        }

        public int port { get { return server.Port; } }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(dataDirectory, true);
        }

        /// <summary>
        /// The calculator's AsyncOperation never completes; under xunit's own context the test would
        /// wait for it forever, so controllers made outside a form post to the thread pool.
        /// </summary>
        internal static void useThreadPoolContext()
        {
            if (Application.OpenForms.Count == 0)
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        }

        /// <summary>
        /// Waits for the trajectory calculation thread, pumping the UI messages it posts.
        /// </summary>
        internal static void waitForTrajectory()
        {
            Thread thread = calculationThread(Controller.getInstance());
            while (thread != null && !thread.Join(10))
                pump();
            pump();
        }

        internal static Thread calculationThread(Controller controller)
        {
            return calculationThread(typeof(Controller).GetField("trajectoryCalc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller));
        }

        internal static Thread calculationThread(object calc)
        {
            return (Thread)calc.GetType().GetField("trajectoryCalculationThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(calc);
        }

        /// <summary>
        /// Handles the pending UI messages of the forms this thread shows.
        /// </summary>
        internal static void pump()
        {
            if (Application.OpenForms.Count > 0)
                Application.DoEvents();
        }
    }
}
