/*
 * Drives the service end to end. Each test prepares registry values and app files, then either
 * runs the program's entry point or starts the service in a separate application domain. It then
 * checks the processes found by name, their command lines and the Application event log. Dispose
 * runs after every test, so apps, files and AppDelay are reset between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using ValtaBex.Util;
using Xunit;

namespace ValtaBex.Tests
{
    /// <summary>
    /// Runs against the registry, event log and drive folders that tests/run.sh sets up, with the
    /// stand-ins of stubs/ in place of the Windows session host and of the apps.
    /// </summary>
    public class CxServiceTests : IDisposable
    {
        /// <summary>
        /// Calls the service's OnStart and OnStop handlers directly, so a test can start and stop
        /// it without the service control manager. Stop hides the inherited member of that name.
        /// </summary>
        public class TestService : CxService
        {
            public void Start()
            {
                OnStart(new string[0]);
            }

            public new void Stop()
            {
                OnStop();
            }
        }

        private const string SmartAudioArguments = " /sa3 /nv:3.0+ /uid:IXVEVO-NB-AIO /s /dne";
        private static readonly string Drive = Environment.GetEnvironmentVariable("SystemDrive");
        private static readonly string SmartAudio = Drive + "/Program Files/CALLARIO/SA3/IXVEVO-NB-AIO/SACpl.exe";
        private static readonly string MicTray = Environment.GetEnvironmentVariable("SystemRoot") + "/System32/MicTray64.exe";
        private static readonly string Flow = Drive + "/Program Files/CALLARIO/Flow/Flow.exe";
        private static readonly string[] AppNames = { "SACpl", "MicTray64", "Flow" };

        /// <summary>
        /// Kills every app process and waits up to about 15 seconds until none is listed. It then
        /// deletes the app copies so the next test's InstallApps can copy them again.
        /// </summary>
        public void Dispose()
        {
            foreach (Process app in AppNames.SelectMany(Process.GetProcessesByName))
            {
                app.Kill();
            }
            Assert.True(WaitFor(() => AppNames.All(name => Launched(name).Length == 0)));
            foreach (string app in new[] { SmartAudio, MicTray, Flow }.Where(File.Exists))
            {
                File.Delete(app);
            }
            RegistryUtils.Write(RegistryHive.LocalMachine, @"SOFTWARE\Callario", "AppDelay", 0);
        }

        /// <summary>
        /// Only recovery enabled with PreInstall 4 changes the value: (1,4) ends at 2, while (0,4)
        /// and (1,3) keep their PreInstall.
        /// </summary>
        [Theory]
        [InlineData(1, 4, 2)]
        [InlineData(0, 4, 4)]
        [InlineData(1, 3, 3)]
        public void InstallWritesPreInstallOnlyWhenRecoveryIsOnAndPreInstallIsFour(int enabled, int preInstall, int expected)
        {
            RegistryUtils.Write(RegistryHive.LocalMachine, GlobalDefinitions.CxAudioSvcKey, "EnableAudioSSPRecovery", enabled);
            RegistryUtils.Write(RegistryHive.LocalMachine, GlobalDefinitions.CxAudioSvcKey, "PreInstall", preInstall);

            RunMain("/install");

            Assert.Equal(expected, AudioSSPHelper.numPreInstall);
        }

        [Fact]
        public void UnknownArgumentChangesNothing()
        {
            RegistryUtils.Write(RegistryHive.LocalMachine, GlobalDefinitions.CxAudioSvcKey, "EnableAudioSSPRecovery", 1);
            RegistryUtils.Write(RegistryHive.LocalMachine, GlobalDefinitions.CxAudioSvcKey, "PreInstall", 4);

            RunMain("/unknown");

            Assert.Equal(4, AudioSSPHelper.numPreInstall);
        }

        [Fact]
        public void ConstructorLogsAppDelayFromRegistry()
        {
            RegistryUtils.Write(RegistryHive.LocalMachine, @"SOFTWARE\Callario", "AppDelay", 7);

            new CxService().Dispose();

            Assert.Contains("CxService::Contructor: Application delay=7 seconds", Log());
        }

        [Fact]
        public void StartLaunchesPresentAppsWithTheirArguments()
        {
            InstallApps(SmartAudio, MicTray, Flow);

            // The wait covers Flow only, so the asserts expect SACpl and MicTray64 to be running
            // by the time Flow is.
            RunService(_ => Assert.True(WaitFor(() => Launched("Flow").Length == 1)));

            Assert.Equal(new[] { SmartAudio + SmartAudioArguments }, Launched("SACpl"));
            Assert.Equal(new[] { MicTray }, Launched("MicTray64"));
            Assert.Equal(new[] { Flow }, Launched("Flow"));
        }

        [Fact]
        public void AppRunningForTheUserIsNotLaunchedAgain()
        {
            InstallApps(SmartAudio);
            // Starts SACpl outside the service with the argument own. After two seconds of the
            // service running, that must still be the only SACpl.
            Process.Start(new ProcessStartInfo(SmartAudio, "own") { UseShellExecute = false });

            RunService(_ => Thread.Sleep(2000));

            Assert.Equal(new[] { SmartAudio + " own" }, Launched("SACpl"));
        }

        [Fact]
        public void MissingAppCountsAsSuccess()
        {
            InstallApps(MicTray, Flow);

            RunService(_ => Assert.True(WaitFor(() => Launched("Flow").Length == 1)));

            Assert.Single(Launched("MicTray64"));
            // The log line gives the missing SmartAudio path with backslashes, as the service
            // reports it.
            Assert.Contains("CxService::FileExist file = " + Drive + @"\Program Files\CALLARIO\SA3\IXVEVO-NB-AIO\SACpl.exe, isExist = False", Log());
        }

        [Fact]
        public void JackSenseChangeRelaunchesSmartAudioWithJackSense()
        {
            InstallApps(SmartAudio);

            RunService(_ =>
            {
                Assert.True(WaitFor(() => Launched("SACpl").Length == 1));
                // SACpl is killed before JackSense changes, and the /js in the expected command
                // line shows the relaunch came from that change. The tick count is written so that
                // the stored value differs.
                Process.GetProcessesByName("SACpl")[0].Kill();
                RegistryUtils.Write(RegistryHive.LocalMachine, GlobalDefinitions.JackSenseKey, GlobalDefinitions.JackSenseRegValue, Environment.TickCount);
                Assert.True(WaitFor(() => Launched("SACpl").Length == 1));
            });

            Assert.Contains("CxService::OnRegistryKeyChanged JackSense", Log());
            Assert.Equal(new[] { SmartAudio + SmartAudioArguments + " /js" }, Launched("SACpl"));
        }

        [Fact]
        public void CallAppsChangeRechecksAtOnce()
        {
            InstallApps(MicTray);

            RunService(_ =>
            {
                Assert.True(WaitFor(() => Launched("MicTray64").Length == 1));
                // Past the first 5-second pass, the alive timer has backed off to 90 seconds.
                Thread.Sleep(6000);
                Process.GetProcessesByName("MicTray64")[0].Kill();
                // After the kill, the CallApps change must bring MicTray64 back within WaitFor's
                // 15 seconds, long before a 90-second timer pass.
                RegistryUtils.Write(RegistryHive.LocalMachine, GlobalDefinitions.CallAppsKey, GlobalDefinitions.CallAppsRegValue, Environment.TickCount);
                Assert.True(WaitFor(() => Launched("MicTray64").Length == 1));
            });

            Assert.Contains("CxService::OnRegistryKeyChanged CallApps", Log());
        }

        [Fact]
        public void StopEndsTheAliveTimerAndTheRegistryMonitors()
        {
            InstallApps(SmartAudio);

            RunService(service =>
            {
                Assert.True(WaitFor(() => Launched("SACpl").Length == 1));
                // Gives the launch thread time to start the alive timer, still at 5 seconds.
                Thread.Sleep(1000);
                // After Stop, the kill and the JackSense change are followed by 7 seconds, longer
                // than the 5-second timer period, and no SACpl may be running at the end.
                service.Stop();
                Process.GetProcessesByName("SACpl")[0].Kill();
                RegistryUtils.Write(RegistryHive.LocalMachine, GlobalDefinitions.JackSenseKey, GlobalDefinitions.JackSenseRegValue, Environment.TickCount);
                Thread.Sleep(7000);
            });

            Assert.Empty(Launched("SACpl"));
        }

        private static void RunMain(string argument)
        {
            // Calls the program's Main as if it were run with this single command-line argument.
            typeof(CxService).Assembly.EntryPoint.Invoke(null, new object[] { new[] { argument } });
        }

        /// <summary>
        /// Runs the service in an application domain of its own, so that its timer and registry
        /// monitors end with the test.
        /// </summary>
        private static void RunService(Action<TestService> whileRunning)
        {
            AppDomain domain = AppDomain.CreateDomain("CxService", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                TestService service = (TestService)domain.CreateInstanceAndUnwrap(typeof(TestService).Assembly.FullName, typeof(TestService).FullName);
                service.Start();
                whileRunning(service);
            }
            finally
            {
                // Runs even when an assertion inside whileRunning fails, so a failing test still
                // ends the service's domain.
                AppDomain.Unload(domain);
            }
        }

        private static void InstallApps(params string[] paths)
        {
            foreach (string path in paths)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Every app is a copy of one file named app from the test output folder. File.Copy
                // does not overwrite, so the copies from earlier tests must have been deleted.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app"), path);
            }
        }

        /// <summary>
        /// The command lines of the running processes of that name.
        /// </summary>
        private static string[] Launched(string name)
        {
            // The cmdline file holds the arguments separated and ended by NUL characters.
            // Replacing them with spaces and trimming gives a line such as the path followed by "
            // own".
            return Process.GetProcessesByName(name)
                .Select(process => File.ReadAllText("/proc/" + process.Id + "/cmdline").Replace('\0', ' ').Trim())
                .ToArray();
        }

        private static string Log()
        {
            // Entries from every source and earlier run are joined, so Assert.Contains can match a
            // message that any test logged.
            return string.Join("\n", new EventLog("Application").Entries.Cast<EventLogEntry>().Select(entry => entry.Message));
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Checks up to 75 times, 200 ms apart, which is about 15 seconds, and stops early once
            // the condition holds. The final check gives the result.
            for (int i = 0; i < 75 && !condition(); i++)
            {
                Thread.Sleep(200);
            }
            return condition();
        }
    }
}
