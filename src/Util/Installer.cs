/*
 * Registers or removes this program through the .NET installer framework, running every installer
 * class found in the executing assembly.
 */
using System.Collections;
using System.Configuration.Install;
using System.Reflection;

namespace ValtaBex.Util
{
    /// <summary>
    /// Runs this assembly's installers, ProjectInstaller among them.
    /// </summary>
    public static class Installer
    {
        public static void Install()
        {
            using (AssemblyInstaller installer = new AssemblyInstaller(Assembly.GetExecutingAssembly(), null))
            {
                // Install and Commit share one state dictionary, because Commit reads what Install
                // stored in it.
                IDictionary state = new Hashtable();
                installer.UseNewContext = true;
                installer.Install(state);
                installer.Commit(state);
            }
        }

        public static void Uninstall()
        {
            using (AssemblyInstaller installer = new AssemblyInstaller(Assembly.GetExecutingAssembly(), null))
            {
                installer.UseNewContext = true;
                installer.Uninstall(null);
            }
        }
    }
}
