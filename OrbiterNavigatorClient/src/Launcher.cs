using System;
using System.IO;
using System.Reflection;

namespace Orbiter.Navigator.Client
{
	public class Launcher
	{
		private object managedWrapper;

		private PropertyInfo wrapper;

		private MethodInfo open;

		private MethodInfo init;

		public unsafe Launcher()
		{
			string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			// Strips the last two folders, so C:\A\B\C becomes C:\A: the inner LastIndexOf finds
			// the separator before C, and the outer one searches left of it for the one before B.
			directoryName = directoryName.Remove(directoryName.LastIndexOf(Path.DirectorySeparatorChar, directoryName.LastIndexOf(Path.DirectorySeparatorChar) - 1));
			directoryName = Path.Combine(directoryName, "Orbiter Navigator\\OrbiterNavigatorApp.exe");
			Assembly assembly = Assembly.LoadFrom(directoryName);
			if (assembly != null)
			{
				Type[] types = assembly.GetTypes();
				foreach (Type type in types)
				{
					// Only the first type whose name ends in "Program" is bound, and its static
					// members are reached by reflection with null as the instance.
					if (type.Name.EndsWith("Program"))
					{
						IntPtr value = (IntPtr)(void*)Module1.da;
						type.GetProperty("CreateDialogFunction").SetValue(null, value, null);
						IntPtr value2 = (IntPtr)(void*)Module1.db;
						type.GetProperty("CloseDialogFunction").SetValue(null, value2, null);
						wrapper = type.GetProperty("Wrapper");
						open = type.GetMethod("Open");
						init = type.GetMethod("Init");
						break;
					}
				}
			}
		}

		/// <summary>
		/// This, Open and Init all need the constructor to have found that type, because the
		/// reflected members stay null otherwise.
		/// </summary>
		public unsafe void SetWrapper(Wrapper* wrapper)
		{
			IntPtr value = (IntPtr)(void*)wrapper;
			this.wrapper.SetValue(null, value, null);
		}

		public void Open()
		{
			open.Invoke(null, null);
		}

		public void Init()
		{
			init.Invoke(null, null);
		}
	}
}
