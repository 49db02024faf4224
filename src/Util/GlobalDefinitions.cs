namespace ValtaBex.Util
{
    /// <summary>
    /// Registry keys under HKLM and the value names that the service reads and watches.
    /// </summary>
    public static class GlobalDefinitions
    {
        public const string CxAudioSvcKey = @"SOFTWARE\Callario\CxAudioSvc";
        public const string JackSenseKey = @"SOFTWARE\Callario";
        public const string JackSenseRegValue = "JackSense";
        public const string CallAppsKey = @"SOFTWARE\Callario";
        public const string CallAppsRegValue = "CallApps";
    }
}
