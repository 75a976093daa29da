/*
 * Drives the built plug-in's Launcher through reflection the way the simulator host does, loading
 * OrbiterNavigatorClient.dll from Modules/Plugin under the build's Simulator folder. The first
 * test calls SetWrapper, Init and Open in that order with unmanaged memory sized for the plug-in's
 * Wrapper struct, then looks for the shown main window; the second calls Open alone in a separate
 * AppDomain, with a copied plug-in beside an app file that holds no fitting type.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace OrbiterNavigator.Tests
{
    /// <summary>
    /// The plug-in's Launcher as the simulator uses it, from the folder the build lays out.
    /// </summary>
    public class LauncherTests
    {
        static string simulatorFolder
        {
            get
            {
                DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Climbs from the test's base directory to the folder holding
                // OrbiterNavigator.sln; with no such folder, Parent turns null and the next check
                // throws NullReferenceException.
                while (!File.Exists(Path.Combine(folder.FullName, "OrbiterNavigator.sln")))
                    folder = folder.Parent;
                return Path.Combine(Path.Combine(folder.FullName, "build"), "Simulator");
            }
        }

        static string pluginPath(string root)
        {
            return Path.Combine(Path.Combine(Path.Combine(root, "Modules"), "Plugin"), "OrbiterNavigatorClient.dll");
        }

        [Fact]
        public void launcherOpensTheMainWindowInsideTheSimulator()
        {
            TestSimulator.useThreadPoolContext();
            Assembly plugin = Assembly.LoadFrom(pluginPath(simulatorFolder));
            Type launcherType = plugin.GetType("Orbiter.Navigator.Client.Launcher");
            object launcher = Activator.CreateInstance(launcherType);
            IntPtr wrapper = Marshal.AllocHGlobal(Marshal.SizeOf(plugin.GetType("Wrapper")));
            try
            {
                launcherType.GetMethod("SetWrapper").Invoke(launcher, new object[] { wrapper });
                launcherType.GetMethod("Init").Invoke(launcher, null);
                launcherType.GetMethod("Open").Invoke(launcher, null);

                // Launcher's private open field holds a MethodInfo; the type that declares it must
                // expose a static Wrapper property carrying the very pointer passed to SetWrapper.
                Type program = ((MethodInfo)launcherType.GetField("open", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(launcher)).DeclaringType;
                Assert.Equal(wrapper, program.GetProperty("Wrapper").GetValue(null, null));
                Form form = Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == "MainForm");
                Assert.True(form.Visible);
                form.Close();
            }
            finally
            {
                // Memory from AllocHGlobal is never collected, so it is freed here even when an
                // assertion fails.
                Marshal.FreeHGlobal(wrapper);
            }
        }

        [Fact]
        public void launcherTakesNoTypeWhoseNameDoesNotEndInProgram()
        {
            string root = Path.Combine(Path.GetTempPath(), "navigator-launcher-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.GetDirectoryName(pluginPath(root)));
            Directory.CreateDirectory(Path.Combine(root, "Orbiter Navigator"));
            File.Copy(pluginPath(simulatorFolder), pluginPath(root));
            // An assembly whose types all have other names stands in the app's place.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft.Xna.Framework.dll"),
                Path.Combine(Path.Combine(root, "Orbiter Navigator"), "OrbiterNavigatorApp.exe"));
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
            // The plug-in is loaded in its own domain so unloading it releases the copied files
            // before Directory.Delete removes them; ApplicationBase points at the test folder so
            // that domain finds the test assembly for openLauncher.
            AppDomain domain = AppDomain.CreateDomain("launcher", null, setup);
            try
            {
                // Only strings cross between the domains, through SetData and GetData.
                domain.SetData("plugin", pluginPath(root));
                domain.DoCallBack(openLauncher);
                Assert.Equal(typeof(NullReferenceException).FullName, domain.GetData("error"));
            }
            finally
            {
                AppDomain.Unload(domain);
                Directory.Delete(root, true);
            }
        }

        static void openLauncher()
        {
            Assembly plugin = Assembly.LoadFrom((string)AppDomain.CurrentDomain.GetData("plugin"));
            object launcher = Activator.CreateInstance(plugin.GetType("Orbiter.Navigator.Client.Launcher"));
            try
            {
                // Open runs without SetWrapper or Init; reflection wraps what it throws in
                // TargetInvocationException, so the inner exception's type name is recorded, or
                // none when nothing is thrown.
                launcher.GetType().GetMethod("Open").Invoke(launcher, null);
                AppDomain.CurrentDomain.SetData("error", "none");
            }
            catch (TargetInvocationException e)
            {
                AppDomain.CurrentDomain.SetData("error", e.InnerException.GetType().FullName);
            }
        }
    }
}
