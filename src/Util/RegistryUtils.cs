using Microsoft.Win32;

namespace ValtaBex.Util
{
    public static class RegistryUtils
    {
        /// <summary>
        /// Sets value only when the key holds a value of that name and type; otherwise value keeps
        /// what it had.
        /// </summary>
        public static void Read<T>(RegistryHive hive, string key, string valueName, ref T value)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey subKey = baseKey.OpenSubKey(key))
            {
                object data = (subKey == null) ? null : subKey.GetValue(valueName);
                if (data is T)
                {
                    value = (T)data;
                }
            }
        }

        public static void Write(RegistryHive hive, string key, string valueName, int value)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey subKey = baseKey.CreateSubKey(key))
            {
                subKey.SetValue(valueName, value, RegistryValueKind.DWord);
            }
        }
    }
}
