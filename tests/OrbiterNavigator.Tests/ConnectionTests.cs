using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Orbiter_Navigator;
using Orbiter_Navigator.Communication;
using Orbiter_Navigator.Model;
using Xunit;

namespace OrbiterNavigator.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void connectBuildsSystemAndVesselAndSentBurnsComeBack()
        {
            using (TestSimulator simulator = new TestSimulator())
            {
                Controller controller = Controller.getInstance();
                try
                {
                    Assert.True(controller.connect("127.0.0.1", simulator.port));
                    Assert.Equal(new[] { "Sun", "Earth", "Mars", "Moon" }, controller.celBodies.Select(b => b.name));
                    Assert.Same(controller.systemTree.getByName("Earth"), controller.systemTree.getByName("Moon").parent);
                    Assert.Equal("Explorer", controller.vessel.name);
                    Assert.Equal("Earth", controller.trajectoryReferenceBody.name);
                    Assert.Equal("Moon", controller.targets.Single().name);

                    controller.endMJD = 60000.2;
                    TestSimulator.waitForTrajectory();
                    controller.calcPositionsMJD(60000.1);
                    Maneuver burn = controller.appendManeuverAtCurrentViewMJD();
                    burn.progradeDeltaV = 250;
                    Assert.True(controller.sendManeuvers());

                    controller.endMJD = 60030;
                    Assert.True(controller.connect("127.0.0.1", simulator.port));
                    Assert.False(TestSimulator.calculationThread(controller).IsAlive);
                    // After the reconnect the list must hold exactly one burn; a null next rules
                    // out the local burn still sitting beside the copy that came back.
                    Maneuver back = controller.maneuvers.first;
                    Assert.Null(back.next);
                    Assert.Equal(250, back.deltaV, 6);
                    // 60000.1 days become 60000.1 * 86400 = 5184008640 MJD seconds, compared to 3
                    // decimal places.
                    Assert.Equal(60000.1 * 86400, back.mjdSecondsStart, 3);
                    Assert.Equal("Earth", back.referenceBody.name);
                }
                finally
                {
                    Controller.exit();
                }
            }
        }

        [Fact]
        public void connectWhereNothingListensFailsAndLeavesNoBurnsOrTargets()
        {
            int port;
            // The port outlives the using block, and ending the block disposes the simulator, so
            // the second connect aims at a port nobody is expected to serve.
            using (TestSimulator simulator = new TestSimulator())
            {
                port = simulator.port;
                Controller controller = Controller.getInstance();
                Assert.True(controller.connect("127.0.0.1", port));
                controller.endMJD = 60000.2;
                TestSimulator.waitForTrajectory();
                controller.calcPositionsMJD(60000.1);
                // A burn and, from the first connect, a target list are left behind, so the
                // asserts below show that the failed connect empties both.
                controller.appendManeuverAtCurrentViewMJD();
            }
            try
            {
                Assert.False(Controller.getInstance().connect("127.0.0.1", port));
                Assert.True(Controller.getInstance().maneuvers.isEmpty());
                Assert.Empty(Controller.getInstance().targets);
            }
            finally
            {
                Controller.exit();
            }
        }

        /// <summary>
        /// Sends the plug-in's greeting, ended by ETX (0x03), then blocks in one Receive until the
        /// navigator sends something, so a script breaks off only after the navigator has started
        /// asking.
        /// </summary>
        static void welcome(Socket plugin)
        {
            plugin.Send(Encoding.ASCII.GetBytes("plug-in\u0003"));
            plugin.Receive(new byte[64]);
        }

        [Fact]
        public void connectFailsWithoutHangingWhenThePlugInBreaksOffAReply()
        {
            TestSimulator.useThreadPoolContext();
            Controller controller = Controller.getInstance();
            // The scripts: a greeting cut before its ETX; the greeting, then a 01 reply holding
            // only the start of its XML; the greeting, then a zero linger time, so closing the
            // socket resets the connection instead of ending it cleanly.
            Action<Socket>[] breaks = {
                plugin => plugin.Send(Encoding.ASCII.GetBytes("plug")),
                plugin => { welcome(plugin); plugin.Send(Encoding.ASCII.GetBytes("01<?xml")); },
                plugin => { welcome(plugin); plugin.LingerState = new LingerOption(true, 0); },
            };
            try
            {
                foreach (Action<Socket> breakOff in breaks)
                {
                    using (ScriptedPlugin plugin = new ScriptedPlugin(breakOff))
                    {
                        object result = null;
                        // connect runs on a background thread so a hang fails the 10-second Join
                        // instead of blocking the run; an exception is stored as the result and
                        // fails the false check just as true would.
                        Thread connecting = new Thread(delegate()
                        {
                            try { result = controller.connect("127.0.0.1", plugin.port); }
                            catch (Exception e) { result = e; }
                        });
                        connecting.IsBackground = true;
                        connecting.Start();
                        Assert.True(connecting.Join(10000));
                        Assert.Equal(false, result);
                    }
                }
            }
            finally
            {
                Controller.exit();
            }
        }

        [Fact]
        public void sentBurnAndTargetListsCarryNoBytesBeyondTheirXml()
        {
            MemoryStream sent = new MemoryStream();
            // The plug-in copies everything after its greeting into sent until Receive returns 0,
            // which happens once the connector disconnects.
            using (ScriptedPlugin plugin = new ScriptedPlugin(delegate(Socket socket)
            {
                socket.Send(Encoding.ASCII.GetBytes("plug-in\u0003"));
                byte[] buffer = new byte[4096];
                for (int n; (n = socket.Receive(buffer)) > 0; )
                    sent.Write(buffer, 0, n);
            }))
            {
                OrbiterConnector connector = new OrbiterConnector();
                connector.host = "127.0.0.1";
                connector.port = plugin.port;
                Assert.True(connector.connect());
                Assert.True(connector.sendManeuverData(new ManeuverList()));
                Assert.True(connector.sendTargetList(new List<string> { "Moon" }));
                connector.disconnect();
                // Joining the plug-in thread makes sure its last write to sent is done before the
                // bytes are read.
                plugin.served.Join();
            }
            string messages = Encoding.ASCII.GetString(sent.ToArray());
            // Splitting on ETX and dropping empty pieces must leave two messages, with ids 03 then
            // 05; no NUL may appear, since SimulatorServer cuts a list's XML at the first NUL.
            Assert.Equal(new[] { "03", "05" }, messages.Split('\u0003').Where(m => m != "").Select(m => m.Substring(0, 2)));
            Assert.DoesNotContain('\0', messages);
        }

        /// <summary>
        /// A plug-in on 127.0.0.1 that serves one connection as the test scripts it, then closes it.
        /// </summary>
        sealed class ScriptedPlugin : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which port reads back once Start has run.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly Thread served;

            public ScriptedPlugin(Action<Socket> serve)
            {
                listener.Start();
                served = new Thread(delegate()
                {
                    using (Socket socket = listener.AcceptSocket())
                        serve(socket);
                });
                served.IsBackground = true;
                served.Start();
            }

            public int port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

            public void Dispose()
            {
                listener.Stop();
            }
        }
    }
}
