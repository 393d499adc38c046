/*
 * Tests the watchdog end to end: some tests launch the built program through dotnet and read its
 * log file, while others call Log.Init and construct Watchdog in this process. Each test first
 * arranges a heartbeat file and processes named like Unity or the older watchdog, then checks
 * which processes are running afterwards. New processes are told apart from earlier ones by the
 * ids captured before each test, and EndStarted kills every new one. Parallel runs are turned off
 * because the tests change the process-wide current directory and share one heartbeat file and the
 * same process names.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnityWatchdog2.Tests
{
    // Each test runs in a temp working folder of its own, where the relative log and heartbeat
    // names land off Windows, and ends every Unity or UnityWatchdog process that it started.
    public class WatchdogTests : IDisposable
    {
        private const string HeartbeatFile = @"C:\ADXBA\Unity\unit_uptime\timestampLog.txt";
        private static readonly string[] Names = { Watchdog.ProcessName, Watchdog.OldWatchdogProcessName };

        private readonly string _repoFolder = Directory.GetCurrentDirectory();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "watchdog-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so these ids are taken before the
        /// test starts anything; Started and EndStarted skip them, which leaves processes from
        /// outside the test alone.
        /// </summary>
        private readonly int[] _before = Running().Select(p => p.Id).ToArray();
        private readonly string _unityPath;

        public WatchdogTests()
        {
            Directory.CreateDirectory(_folder);
            // The current directory is process-wide; setting it here makes relative paths in this
            // process resolve into this folder, and Dispose restores it.
            Directory.SetCurrentDirectory(_folder);
            _unityPath = Path.Combine(_folder, "Unity");
            // The copy lies in the folder that Dispose deletes, so the path passed to the program
            // is unique to this test.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Unity"), _unityPath);
        }

        public void Dispose()
        {
            // Processes are ended before the folder is deleted because they were started from
            // files inside it.
            EndStarted();
            Directory.SetCurrentDirectory(_repoFolder);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void StartWithPathStartsUnityAndEndsWhenInputCloses()
        {
            using (Process program = RunProgram(_unityPath))
            {
                // The program runs as a separate process, so its log line and heartbeat file are
                // polled for up to about ten seconds rather than checked once.
                Assert.True(WaitFor(() => ProgramLog().Contains("Started Unity!") && File.Exists(HeartbeatFile)));
                string log = ProgramLog();
                Assert.Contains("--------- Watchdog2 Started -------------", log);
                Assert.Contains("Arguments passed: " + _unityPath, log);
                Assert.Contains("Unity Not Running so trying to start Unity...", log);
                Assert.Single(Started(Watchdog.ProcessName));

                // Ended while the program, its parent, still runs, so that it reaps the process.
                EndStarted();
                program.StandardInput.Close();
                Assert.True(program.WaitForExit(10000));
            }
        }

        [Fact]
        public void StartWithoutArgumentEndsBeforeTheWatchdog()
        {
            using (Process program = RunProgram(null))
            {
                // Without an argument, the program must exit by itself within ten seconds, and its
                // log must stop before the watchdog is initialized.
                Assert.True(program.WaitForExit(10000));
            }
            string log = ProgramLog();
            Assert.Contains("--------- Watchdog2 Started -------------", log);
            Assert.DoesNotContain("Watchdog Initialized", log);
            Assert.Empty(Started(Watchdog.ProcessName));
        }

        [Fact]
        public void PathThatCannotStartIsLogged()
        {
            Log.Init("test");
            // The constructor is called only for its side effects; no file named missing exists in
            // the folder, so the start fails and the error must appear in the log.
            new Watchdog(Path.Combine(_folder, "missing"));

            Assert.Contains("Unable to Start Unity. Exception: ", File.ReadAllText(Log.fullFilePath));
            Assert.Empty(Started(Watchdog.ProcessName));
        }

        [Fact]
        public void HungUnityIsKilledAndStartedAnew()
        {
            using (Process hung = StartNamed(Watchdog.ProcessName))
            {
                // Six minutes old is past the five-minute limit that HeartbeatRules checks, so the
                // running process should count as hung.
                WriteHeartbeat(DateTime.Now.AddMinutes(-6));
                Log.Init("test");
                new Watchdog(_unityPath);

                Assert.True(hung.WaitForExit(10000));
                Assert.Contains(Started(Watchdog.ProcessName), p => p.Id != hung.Id);
            }
        }

        [Fact]
        public void WellUnityIsLeftRunning()
        {
            using (Process well = StartNamed(Watchdog.ProcessName))
            {
                WriteHeartbeat(DateTime.Now);
                Log.Init("test");
                new Watchdog(_unityPath);

                // The process still being alive after half a second counts as left running, and
                // the id comparison shows that no second Unity process was started.
                Assert.False(well.WaitForExit(500));
                Assert.Equal(new[] { well.Id }, Started(Watchdog.ProcessName).Select(p => p.Id));
            }
        }

        [Fact]
        public void OlderWatchdogIsLeftToWork()
        {
            using (StartNamed(Watchdog.OldWatchdogProcessName))
            {
                Log.Init("test");
                new Watchdog(_unityPath);

                // This gives the watchdog time to start Unity; no Unity process may appear while
                // the older watchdog process exists.
                Thread.Sleep(500);
                Assert.Empty(Started(Watchdog.ProcessName));
            }
        }

        [Fact]
        public void HeartbeatRules()
        {
            Log.Init("test");
            // A heartbeat four minutes old counts as running and one five minutes old does not;
            // older ones, such as a day and two minutes, fail too, while a time ten minutes ahead
            // still counts.
            Assert.True(RunningWithHeartbeat(DateTime.Now.AddMinutes(-4)));
            Assert.False(RunningWithHeartbeat(DateTime.Now.AddMinutes(-5)));
            Assert.False(RunningWithHeartbeat(DateTime.Now.AddMinutes(-61)));
            Assert.False(RunningWithHeartbeat(DateTime.Now.AddDays(-1).AddMinutes(-2)));
            Assert.True(RunningWithHeartbeat(DateTime.Now.AddMinutes(10)));

            // An unparsable line and a missing file both read as not running.
            File.WriteAllText(HeartbeatFile, "not a time\n");
            Assert.False(Uptime.IsUnityRunning());
            File.Delete(HeartbeatFile);
            Assert.False(Uptime.IsUnityRunning());
        }

        private static bool RunningWithHeartbeat(DateTime time)
        {
            WriteHeartbeat(time);
            return Uptime.IsUnityRunning();
        }

        private static void WriteHeartbeat(DateTime time)
        {
            // Invariant culture keeps the date and time separators fixed, whatever the machine's
            // culture is.
            File.WriteAllText(HeartbeatFile, time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\n");
        }

        private Process RunProgram(string argument)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet");
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnityWatchdog2.dll"));
            if (argument != null)
            {
                startInfo.ArgumentList.Add(argument);
            }
            startInfo.WorkingDirectory = _folder;
            // Redirected input gives the test a pipe to close, which is how the first test makes
            // the program exit.
            startInfo.RedirectStandardInput = true;
            return Process.Start(startInfo);
        }

        // A copy of sleep under the given name stands for a process of that name.
        private Process StartNamed(string name)
        {
            string path = Path.Combine(_folder, "bin", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Copying sleep gives the process this file name, so GetProcessesByName finds it; 60
            // seconds outlasts every wait in these tests.
            File.Copy("/bin/sleep", path);
            ProcessStartInfo startInfo = new ProcessStartInfo(path, "60");
            startInfo.WorkingDirectory = _folder;
            return Process.Start(startInfo);
        }

        private string ProgramLog()
        {
            string[] logs = Directory.GetFiles(_folder, "*Watchdog2_*.txt");
            // This returns an empty string until the program has created its log, so polling
            // callers can call Contains before the file exists; only the first match is read.
            return logs.Length == 0 ? "" : File.ReadAllText(logs[0]);
        }

        private static Process[] Running()
        {
            return Names.SelectMany(Process.GetProcessesByName).ToArray();
        }

        private Process[] Started(string name)
        {
            return Process.GetProcessesByName(name).Where(p => !_before.Contains(p.Id)).ToArray();
        }

        private void EndStarted()
        {
            foreach (Process process in Running().Where(p => !_before.Contains(p.Id)))
            {
                // Kill(true) also ends the process's descendants.
                process.Kill(true);
            }
            // Kill does not wait for the process to end, so this polls until no new process of
            // either name remains.
            Assert.True(WaitFor(() => !Running().Any(p => !_before.Contains(p.Id))));
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // This checks up to 100 times with 100 ms sleeps, about ten seconds in all, then once
            // more so the result reflects the final state.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
