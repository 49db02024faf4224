using Microsoft.Win32;

namespace ValtaBex.Util
{
    /// <summary>
    /// Audio SSP recovery settings, read from the registry under CxAudioSvcKey on each access.
    /// </summary>
    public class AudioSSPHelper
    {
        public static bool EnabledAudioSSPRecovery
        {
            get { return ReadValue("EnableAudioSSPRecovery") != 0; }
        }

        public static int numPreInstall
        {
            get { return ReadValue("PreInstall"); }
        }

        private static int ReadValue(string valueName)
        {
            int value = 0;
            RegistryUtils.Read(RegistryHive.LocalMachine, GlobalDefinitions.CxAudioSvcKey, valueName, ref value);
            return value;
        }
    }
}
