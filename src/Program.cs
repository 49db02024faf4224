/*
 * Installs or uninstalls the service through the static methods of Installer, depending on the
 * first argument, or, with no arguments, hands a CxService to ServiceBase.Run.
 */
using ValtaBex.Util;
using System.ServiceProcess;

namespace ValtaBex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main(string[] args)
        {
            // Only the first argument is checked; any value other than the two below does nothing
            // and the program exits.
            if (args.Length != 0)
            {
                switch(args[0])
                {
                    case "/install":
                        {
                            // The PreInstall value is written only when both AudioSSPHelper
                            // conditions hold, and always before Install runs.
                            if (AudioSSPHelper.EnabledAudioSSPRecovery && AudioSSPHelper.numPreInstall == 4)
                            {
                                RegistryUtils.Write(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.CxAudioSvcKey, 
                            "PreInstall", 2);
                            }
                            Installer.Install();
                            break;
                        }
                    case "/uninstall":
                        {
                            Installer.Uninstall();
                            break;
                        }
                }
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
			    { 
				    new CxService() 
			    };
                // Blocks until the service stops.
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
