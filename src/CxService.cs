/*
 * Runs as a Windows service that starts three programs through CxProcess.ProcessStartByUserContext
 * and keeps checking that they run. After OnStart, a background thread waits the configured delay,
 * calls WakeUpApps once, then starts a timer that repeats the check every 5 seconds until all
 * launches succeed and every 90 seconds after that. Registry monitors, power resume and session
 * switches all call EnableAliveTimer, which drops the timer back to 5 seconds. WakeUpApps lets one
 * caller in at a time and records the session user name that ProcessExist compares against.
 */
using ValtaBex.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Microsoft.Win32;

namespace ValtaBex
{
    public class CxService : ServiceBase
    {
        #region Variables
        /// <summary>
        /// Last session id seen by OnSessionChange; it stays 0 until the first session event, which
        /// OnSessionChange only records.
        /// </summary>
        public int _sessionId;
        /// <summary>
        /// Guards WakeUpApps, which the launch thread and the timer's Elapsed handler can call at
        /// the same time.
        /// </summary>
        private object _lockWakeUpApps = new object();
        /// <summary>
        /// Watches the jack-sense value; a change turns on the /js argument for later SmartAudio
        /// launches.
        /// </summary>
        private ValtaBex.Util.RegistryMonitor<int> _retaskingMonitor;
        /// <summary>
        /// Watches the call-apps value; a change only resets the check timer.
        /// </summary>
        private ValtaBex.Util.RegistryMonitor<int> _callAppsMonitor;
        /// <summary>
        /// Created on the first EnableAliveTimer call and kept across OnStop, so later calls
        /// restart the same instance.
        /// </summary>
        private System.Timers.Timer _aliveTimer;
        /// <summary>
        /// Seconds to wait before the first launch; the thread in OnStart multiplies it by 1000, so
        /// 10 gives a 10000 ms sleep.
        /// </summary>
        private int _launchDelay;
        /// <summary>
        /// User of the current session, refreshed on each WakeUpApps call and compared by
        /// ProcessExist.
        /// </summary>
        private string _sessionUserName = string.Empty;
        /// <summary>
        /// Once a jack-sense registry change sets it, nothing in this class sets it back to false.
        /// </summary>
        private bool _enableJackSense = false;
        private AudioSSPHelper _audioSSPHelper;
        private System.ComponentModel.IContainer components = null;
        #endregion
        public CxService()
        {
            // AppDelay is read only here, so a change takes effect only when the service process
            // starts again.
            RegistryUtils.Read(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Callario", "AppDelay", ref _launchDelay);
            CxEventLog.Log("CxService::Contructor: Application delay=" + _launchDelay + " seconds", EventLogEntryType.Information);

            // These three flags make the service control manager deliver the OnShutdown,
            // OnPowerEvent and OnSessionChange calls.
            base.CanShutdown = true;
            base.CanHandlePowerEvent = true;
            base.CanHandleSessionChangeEvent = true;

            // Turns off the automatic event log entries for start, stop and other commands; the
            // class writes its own entries through CxEventLog.
            base.AutoLog = false;

            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            CxEventLog.Log("CxService::OnStart", EventLogEntryType.Information);

            // The helper is not cleared in OnStop, so a later OnStart reuses it.
            if (_audioSSPHelper == null)
            {
                _audioSSPHelper = new AudioSSPHelper();
            }

            // Monitor jack sense registry.
            if (_retaskingMonitor == null)
            {
                _retaskingMonitor = new RegistryMonitor<int>(RegistryHive.LocalMachine,
                    GlobalDefinitions.JackSenseKey, GlobalDefinitions.JackSenseRegValue, 0);
                // Both monitors share one handler, which tells them apart by the monitored value
                // name.
                _retaskingMonitor.RegistryKeyChangedEvent += OnRegistryKeyChanged;
                _retaskingMonitor.Start();
            }

            // Monitor 3rd-party call apps registry.
            if (_callAppsMonitor == null)
            {
                _callAppsMonitor = new RegistryMonitor<int>(RegistryHive.LocalMachine,
                    GlobalDefinitions.CallAppsKey, GlobalDefinitions.CallAppsRegValue, 0);
                _callAppsMonitor.RegistryKeyChangedEvent += OnRegistryKeyChanged;
                _callAppsMonitor.Start();
            }

            // Start launch application thread.
            Thread trdWakeupApps = new Thread(o =>
            {
                // With IsBackground set, this thread does not keep the process alive while it
                // sleeps.
                Thread.CurrentThread.IsBackground = true;
                // OnStart returns right after starting this thread, so the delay does not hold up
                // the service's start.
                Thread.Sleep(_launchDelay * 1000);
                this.WakeUpApps();
                // The timer starts only after the first attempt, so its first tick comes 5 seconds
                // later whatever that attempt returned.
                this.EnableAliveTimer();
            });
            trdWakeupApps.Start();
        }
        
        #region Service alive monitor
        /// <summary>
        /// Puts the timer into 5-second retry mode; the Elapsed handler moves it to 90 seconds once
        /// WakeUpApps succeeds.
        /// </summary>
        private void EnableAliveTimer()
        {
            if (_aliveTimer == null)
            {
                _aliveTimer = new System.Timers.Timer();
                _aliveTimer.Elapsed += new ElapsedEventHandler(this._aliveTimer_Elapsed);
                _aliveTimer.Interval = 5000; // 5 seconds.
                _aliveTimer.Start();
            }
            else
            {
                // Stop then Start restarts the countdown, so the next check comes a full 5 seconds
                // after this call, even if a 90-second wait was half over.
                _aliveTimer.Stop();
                _aliveTimer.Interval = 5000; // 5 seconds.
                _aliveTimer.Start();
            }
        }

        /// <summary>
        /// AutoReset keeps its default of true, so the timer repeats: while a launch keeps failing,
        /// checks run at 5, 10 and 15 seconds, and after the first success the gaps become 90
        /// seconds.
        /// </summary>
        private void _aliveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (WakeUpApps())
            {
                _aliveTimer.Interval = 90 * 1000; // 90 seconds.
            }
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Only the two registry monitors subscribe, so the cast of sender holds; a value name
        /// matching neither does nothing.
        /// </summary>
        private void OnRegistryKeyChanged(object sender, EventArgs e)
        {
            if (((RegistryMonitor<int>)sender)._registryValueName == GlobalDefinitions.JackSenseRegValue)
            {
                CxEventLog.Log("CxService::OnRegistryKeyChanged JackSense", EventLogEntryType.Information);
                // The flag only changes the arguments of the next SmartAudio launch; a copy that
                // is already running is left as it is.
                _enableJackSense = true;
                EnableAliveTimer();
            }
            else if (((RegistryMonitor<int>)sender)._registryValueName == GlobalDefinitions.CallAppsRegValue)
            {
                CxEventLog.Log("CxService::OnRegistryKeyChanged CallApps", EventLogEntryType.Information);
                EnableAliveTimer();
            }
        }
        #endregion

        #region Private methods
        private bool WakeUpApps()
        {
            // Stays false if any launch fails or an exception is thrown, which leaves the timer at
            // its current interval.
            bool isAllOK = false;
            lock (_lockWakeUpApps)
            {
                try
                {
                    // Must run before the launches, because ProcessExist compares each candidate
                    // process against this user name.
                    CxProcess.GetProcessUserName(CxProcess.GetCurrentSessionId(), ref _sessionUserName);

                    // && short-circuits, so if SmartAudio fails, MicTray and Flow are not tried
                    // until the next tick.
                    isAllOK = (this.WakeUpSmartAudio(_enableJackSense) &&
                        this.WakeUpMicTray() &&
                        this.WakeUpFlow());
                }
                catch (Exception e)
                {
                    CxEventLog.Log("CxService::WakeUpApps exception = " + e.ToString(), EventLogEntryType.Error);
                }
            }
            return isAllOK;
        }

        /// <summary>
        /// Returns true when the program already runs for the session user, when its file is
        /// missing, or when the start call succeeds; false only when a start attempt fails.
        /// </summary>
        private bool WakeUpMicTray()
        {
            bool isExist = false;
            string fileName = "MicTray.exe";
            // The bitness of this process chooses the file here and the process name checked in
            // IsMicTrayExist.
            if (this.Is64bit)
            {
                fileName = "MicTray64.exe";
            }

            string folderName = Environment.ExpandEnvironmentVariables("%SystemRoot%") + @"\System32\";

            if (this.FileExist(folderName + fileName))
            {
                if (!this.IsMicTrayExist)
                {
                    isExist = CxProcess.ProcessStartByUserContext(folderName + fileName, "");
                    CxEventLog.Log("CxService::WakeUpMicTray MicTray.exe Start = " + isExist.ToString(), EventLogEntryType.Information);
                }
                else
                    isExist = true;
            }
            else
            {
                // A missing file counts as success, so an absent program doesn't keep WakeUpApps
                // at false and the timer at 5 seconds.
                isExist = true;
            }
            return isExist;
        }

        /// <summary>
        /// Follows the same result rules as WakeUpMicTray; enableJackSense adds the /js switch to
        /// the fixed argument string.
        /// </summary>
        private bool WakeUpSmartAudio(bool enableJackSense)
        {
            bool isExist = false;
            string fileName = "SACpl.exe";
            string arguments = "/sa3 /nv:3.0+ /uid:IXVEVO-NB-AIO /s /dne";
            if (enableJackSense)
            {
                arguments += " /js";
            }

            string folderName = Environment.ExpandEnvironmentVariables("%SystemDrive%") + @"\Program Files\CALLARIO\SA3\IXVEVO-NB-AIO\";

            if (this.FileExist(folderName + fileName))
            {
                if (!this.IsSA3Exist)
                {
                    isExist = CxProcess.ProcessStartByUserContext(folderName + fileName, arguments);
                    CxEventLog.Log("CxService::WakeUpSmartAudio SmartAudio3.exe Start = " + isExist.ToString(), EventLogEntryType.Information);
                }
                else
                    isExist = true;
            }
            else
            {
                isExist = true;
            }

            return isExist;
        }

        private bool WakeUpFlow()
        {
            bool isExist = false;
            string fileName = "Flow.exe";
            string arguments = "";

            string folderName = Environment.ExpandEnvironmentVariables("%SystemDrive%") + @"\Program Files\CALLARIO\Flow" + @"\";

            // Flow is checked by folder first and then by file; a missing folder or file counts as
            // success, as in the other two launchers.
            if (this.DirectoryExist(folderName))
            {
                if (this.FileExist(folderName + fileName))
                {
                    if (!this.IsFLOWExist)
                    {
                        isExist = CxProcess.ProcessStartByUserContext(folderName + fileName, arguments);
                        CxEventLog.Log("CxService::WakeUpFlow FLOW.exe Start =" + isExist.ToString(), EventLogEntryType.Information);
                    }
                    else
                        isExist = true;
                }
                else
                {
                    isExist = true;
                }
            }
            else
            {
                isExist = true;
            }
            return isExist;
        }
        #endregion

        #region Service overrides
        /// <summary>
        /// Resume events reset the timer to 5 seconds so the programs are checked soon after wake;
        /// other power states are only logged.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            CxEventLog.Log("CxService::OnPowerEvent PowerStatus = " + powerStatus, EventLogEntryType.Information);

            switch (powerStatus)
            {
                case PowerBroadcastStatus.ResumeAutomatic:
                case PowerBroadcastStatus.ResumeCritical:
                case PowerBroadcastStatus.ResumeSuspend:
                {
                    this.EnableAliveTimer();
                    break;
                }
            }
            return base.OnPowerEvent(powerStatus);
        }

        protected override void OnShutdown()
        {
            CxEventLog.Log("CxService::OnShutdown", EventLogEntryType.Information);
            base.OnShutdown();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            CxEventLog.Log("CxService::OnSessionChange ChangeSessionId = " + changeDescription.SessionId + ", SessionId = " + _sessionId, EventLogEntryType.Information);

            // The first event finds _sessionId at 0 and only records its id; after that, an event
            // for a different session resets the timer. With 1 stored, an event for session 2
            // resets it; with 0 stored, nothing is reset.
            if ((_sessionId != 0) && (changeDescription.SessionId != _sessionId))
            {
                this.EnableAliveTimer();
            }

            // Stored for every event, including events for the same session.
            _sessionId = changeDescription.SessionId;
            base.OnSessionChange(changeDescription);
        }

        protected override void OnStop()
        {
            CxEventLog.Log("CxService::OnStop", EventLogEntryType.Information);

            // The next OnStart makes new monitors and starts the timer again.
            if (_retaskingMonitor != null)
            {
                _retaskingMonitor.Stop();
                _retaskingMonitor = null;
            }
            if (_callAppsMonitor != null)
            {
                _callAppsMonitor.Stop();
                _callAppsMonitor = null;
            }
            // The timer is kept rather than nulled, so the next EnableAliveTimer call takes its
            // else branch.
            if (_aliveTimer != null)
            {
                _aliveTimer.Stop();
            }
        }
        #endregion

        #region Private properties and methods
        /// <summary>
        /// Picks the process name by this process's bitness, matching the file WakeUpMicTray
        /// starts.
        /// </summary>
        private bool IsMicTrayExist
        {
            get
            {
                bool isRunning = false;
                if (this.Is64bit)
                {
                    isRunning = this.ProcessExist("MicTray64");
                }
                else
                {
                    isRunning = this.ProcessExist("MicTray");
                }
                return isRunning;
            }
        }

        private bool IsSA3Exist
        {
            get
            {
                return this.ProcessExist("SACpl");
            }
        }

        private bool IsFLOWExist
        {
            get
            {
                return this.ProcessExist("FLOW");
            }
        }

        /// <summary>
        /// IntPtr is 8 bytes only in a 64-bit process, so this reflects the service's own bitness,
        /// not the operating system's.
        /// </summary>
        private bool Is64bit
        {
            get
            {
                return (IntPtr.Size == 8);
            }
        }

        /// <summary>
        /// True if any process with this name runs in a session whose user, as reported by
        /// CxProcess.GetProcessUserName, equals _sessionUserName; same-named processes of other
        /// users are ignored. The name is passed without .exe, as GetProcessesByName expects.
        /// </summary>
        private bool ProcessExist(string processName)
        {
            bool isExist = false;
            Process[] cxProcesses = Process.GetProcessesByName(processName);
            if (cxProcesses.Count() != 0)
            {
                foreach(Process cxProcess in cxProcesses)
                {
                    string userName = string.Empty;
                    CxProcess.GetProcessUserName(cxProcess.SessionId, ref userName);

                    if (userName == _sessionUserName)
                    {
                        isExist = true;
                        break;
                    }
                }
            }
            return (isExist);
        }

        /// <summary>
        /// Logs only when the file is missing.
        /// </summary>
        private bool FileExist(string file)
        {
            bool isExist = System.IO.File.Exists(file);
            if (!isExist)
            {
                CxEventLog.Log("CxService::FileExist file = " + file + ", isExist = " + isExist.ToString(), EventLogEntryType.Information);
            }
            return (isExist);
        }

        private bool DirectoryExist(string dir)
        {
            return Directory.Exists(dir);
        }
        #endregion

        #region Component
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs from the constructor, so the name is set before Program hands the instance to
        /// ServiceBase.Run.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoLog = false;
            this.ServiceName = "CxUtilityService2Log";
        }
        #endregion
    }
}
