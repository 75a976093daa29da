// Stand-in for the simulator and the native half of its navigator plug-in, which cannot be had here.
// It serves the plug-in's TCP protocol on 127.0.0.1 from the XML data files beside it (system.xml,
// vessel.xml, maneuvers.xml, targets.xml), keeps the burn and target lists sent to it, and, as the
// host, loads Modules/Plugin/OrbiterNavigatorClient.dll and opens the navigator through its Launcher.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Simulator
{
	public class Vector3d
	{
		public double x;
		public double y;
		public double z;
	}

	public class KeplerOrbit
	{
		public double a;
		public double e;
		public double i;
		public double theta;
		public double omegab;
		public double L;
	}

	/// <summary>
	/// A body as the plug-in sends it; orbitEpoch is in MJD seconds.
	/// </summary>
	public class CelBodyData
	{
		public int id;
		public string name;
		public double mass;
		public double radius;
		public double soi;
		public KeplerOrbit orbit;
		public double orbitEpoch;
		public List<CelBodyData> children = new List<CelBodyData>();
	}

	/// <summary>
	/// The focus vessel; epoch in MJD seconds, state vectors relative to the body celBodyId names.
	/// </summary>
	public class VesselData
	{
		public string name;
		public double emptyMass;
		public double fuelMass;
		public double mainEngineISP;
		public double mainEngineThrust;
		public Vector3d initialPosition;
		public Vector3d initialVelocity;
		public double epoch;
		public int celBodyId;
	}

	public class SimulatorServer
	{
		public const int DefaultPort = 7410;
		const byte etx = 0x03;

		readonly string dataDirectory;
		readonly TcpListener listener;
		byte[] maneuvers;
		byte[] targets;

		public SimulatorServer(string dataDirectory, int port)
		{
			this.dataDirectory = dataDirectory;
			maneuvers = File.ReadAllBytes(Path.Combine(dataDirectory, "maneuvers.xml"));
			targets = File.ReadAllBytes(Path.Combine(dataDirectory, "targets.xml"));
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

		public void Start()
		{
			listener.Start();
			Thread thread = new Thread(serve);
			thread.IsBackground = true;
			thread.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		/// <summary>
		/// Connections are served one after another, each until the client closes it.
		/// </summary>
		void serve()
		{
			while (true)
			{
				Socket client;
				try
				{
					client = listener.AcceptSocket();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					serveClient(client);
				}
				catch (Exception e)
				{
					Console.WriteLine("connection dropped: " + e.Message);
				}
				client.Close();
			}
		}

		void serveClient(Socket client)
		{
			client.Send(Encoding.ASCII.GetBytes("Simulator stand-in\u0003"));
			List<byte> pending = new List<byte>();
			byte[] buffer = new byte[65536];
			int received;
			while ((received = client.Receive(buffer)) > 0)
			{
				for (int n = 0; n < received; n++)
				{
					if (buffer[n] != etx)
					{
						pending.Add(buffer[n]);
						continue;
					}
					byte[] reply = handle(pending.ToArray());
					pending.Clear();
					if (reply != null)
						client.Send(reply);
				}
			}
		}

		/// <summary>
		/// Answers one message (without its ETX): a two-digit id, for 03 and 05 followed by the
		/// list's XML, which ends at the first NUL.
		/// </summary>
		byte[] handle(byte[] message)
		{
			string id = Encoding.ASCII.GetString(message, 0, Math.Min(2, message.Length));
			Console.WriteLine("request " + id + ", " + message.Length + " bytes");
			switch (id)
			{
				case "01": return reply(id, serialize(load<CelBodyData>("system.xml")));
				case "02": return reply(id, serialize(load<VesselData>("vessel.xml")));
				case "03": maneuvers = payload(message); return null;
				case "04": return reply(id, maneuvers);
				case "05": targets = payload(message); return null;
				case "06": return reply(id, targets);
				default: return null;
			}
		}

		static byte[] payload(byte[] message)
		{
			int end = Array.IndexOf(message, (byte)0, 2);
			if (end < 0)
				end = message.Length;
			byte[] result = new byte[end - 2];
			Array.Copy(message, 2, result, 0, result.Length);
			return result;
		}

		static byte[] reply(string id, byte[] xml)
		{
			byte[] result = new byte[xml.Length + 3];
			Encoding.ASCII.GetBytes(id, 0, 2, result, 0);
			xml.CopyTo(result, 2);
			result[result.Length - 1] = etx;
			return result;
		}

		T load<T>(string fileName)
		{
			using (Stream stream = File.OpenRead(Path.Combine(dataDirectory, fileName)))
				return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
		}

		static byte[] serialize<T>(T data)
		{
			MemoryStream stream = new MemoryStream();
			new XmlSerializer(typeof(T)).Serialize(stream, data);
			return stream.ToArray();
		}
	}

	static class Host
	{
		/// <summary>
		/// Serves the protocol, then loads the plug-in as the simulator does and runs the message
		/// loop until the process is stopped. Argument: the port.
		/// </summary>
		[STAThread]
		static unsafe void Main(string[] args)
		{
			string directory = AppDomain.CurrentDomain.BaseDirectory;
			SimulatorServer server = new SimulatorServer(directory, args.Length > 0 ? int.Parse(args[0]) : SimulatorServer.DefaultPort);
			server.Start();
			Console.WriteLine("listening on 127.0.0.1:" + server.Port);

			Assembly plugin = Assembly.LoadFrom(Path.Combine(Path.Combine(Path.Combine(directory, "Modules"), "Plugin"), "OrbiterNavigatorClient.dll"));
			Type launcherType = plugin.GetType("Orbiter.Navigator.Client.Launcher");
			object launcher = Activator.CreateInstance(launcherType);
			Type wrapperType = plugin.GetType("Wrapper");
			void* wrapper = (void*)Marshal.AllocHGlobal(Marshal.SizeOf(wrapperType));
			launcherType.GetMethod("SetWrapper").Invoke(launcher, new object[] { (IntPtr)wrapper });
			launcherType.GetMethod("Init").Invoke(launcher, null);
			launcherType.GetMethod("Open").Invoke(launcher, null);
			Application.Run();
		}
	}
}
