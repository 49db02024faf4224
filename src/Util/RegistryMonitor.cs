/*
 * Polling runs on a background thread of its own, so RegistryKeyChangedEvent handlers run on that
 * thread and not on the caller of Start.
 */
using System;
using System.Threading;
using Microsoft.Win32;

namespace ValtaBex.Util
{
    /// <summary>
    /// Polls one registry value about once a second until Stop and raises RegistryKeyChangedEvent
    /// each time it differs from the last one read. A missing key or value reads as the default.
    /// </summary>
    public class RegistryMonitor<T>
    {
        public event EventHandler RegistryKeyChangedEvent;
        public string _registryValueName;
        private RegistryHive _registryHive;
        private string _registryKey;
        private T _defaultValue;
        /// <summary>
        /// Never reset, so after Stop the thread of any later Start exits at its first wait.
        /// </summary>
        private ManualResetEvent _stopEvent = new ManualResetEvent(false);

        public RegistryMonitor(RegistryHive hive, string key, string valueName, T defaultValue)
        {
            _registryHive = hive;
            _registryKey = key;
            _registryValueName = valueName;
            _defaultValue = defaultValue;
        }

        public void Start()
        {
            Thread monitorThread = new Thread(Monitor);
            monitorThread.IsBackground = true;
            monitorThread.Start();
        }

        public void Stop()
        {
            _stopEvent.Set();
        }

        private void Monitor()
        {
            // The first read only sets a baseline, so the value present at Start raises nothing.
            // For example, 3 then 3 raises no event, while 3 then 5 raises one.
            T lastValue = ReadValue();
            // WaitOne returns true once Stop signals, which ends the loop within a second; on a
            // timeout it returns false and the next poll runs.
            while (!_stopEvent.WaitOne(1000))
            {
                T value = ReadValue();
                if (!Equals(value, lastValue))
                {
                    lastValue = value;
                    // Copying the handler keeps a subscriber that leaves between the check and the
                    // call from causing a call on null.
                    EventHandler handler = RegistryKeyChangedEvent;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
        }

        private T ReadValue()
        {
            T value = _defaultValue;
            RegistryUtils.Read(_registryHive, _registryKey, _registryValueName, ref value);
            return value;
        }
    }
}
