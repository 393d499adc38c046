/*
 * Keeps Unity running by checking once per WatchDogInterval. The constructor arms a one-shot timer
 * and runs a first check at once, and each check re-arms the timer for the next. A check starts
 * Unity when no Unity process is found. When the process exists but the Uptime heartbeat is stale,
 * it kills Unity and starts it again. A running process named by OldWatchdogProcessName makes this
 * code leave Unity alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace UnityWatchdog2
{
    class Watchdog
    {
        private Timer _watchDogTimer;
        private string _unityPath = "";
        /// <summary>
        /// Seconds between checks; it is multiplied by 1000 because the timer counts in
        /// milliseconds.
        /// </summary>
        public int WatchDogInterval = 60; //seconds

        public static readonly string ProcessName = "Unity";
        public static readonly string OldWatchdogProcessName = "UnityWatchdog";

        private object _lock = new object();

        public Watchdog(string path)
        {
            Log.WriteToFile("Watchdog Initialized! Unity Path: " + path);
            _unityPath = path;
            // A due time with Timeout.Infinite as the period fires only once. WatchDogCallback
            // re-arms the timer after each run, so a timer check starts only after the previous
            // one has finished.
            _watchDogTimer = new Timer(WatchDogCallback, null, WatchDogInterval * 1000, Timeout.Infinite);

            //first read
            WatchDogCallback(null);
        }

        private void WatchDogCallback(Object param)
        {
            try
            {
                if (!IsUnityRunning())
                {
                    Log.WriteToFile("Unity Not Running so trying to start Unity...");
                    StartUnity();
                }
                else if (Process.GetProcessesByName(OldWatchdogProcessName).Length == 0 && !Uptime.IsUnityRunning())
                {
                    Log.WriteToFile("Uptime Timestamp shows Unity is not running!");
                    lock (_lock)
                    {
                        StopUnity();
                        StartUnity();
                    }
                }
                // Re-arming after the checks makes the next tick start WatchDogInterval seconds
                // after this one ends.
                _watchDogTimer.Change(WatchDogInterval * 1000, Timeout.Infinite);
            }
            catch (Exception excp)
            {
                Log.WriteToFile("WatchDogCallback Exception: " + excp.Message);
            }
        }


        public static bool IsUnityRunning()
        {
            try
            {
                Process[] processlist = Process.GetProcessesByName(ProcessName);

                //check for old watchdog
                Process[] oldUnityWatchdogprocesslist = Process.GetProcessesByName(OldWatchdogProcessName);
                // A running old watchdog counts as Unity running even when no Unity process
                // exists, so this watchdog starts nothing.
                if (oldUnityWatchdogprocesslist.Length > 0)
                {
                    //a watchdog is running so we dont need to start again.
                    return true;
                }

                if (processlist.Length == 0)
                {
                    return false;
                }else
                {
                    return true;
                }
            }
            catch (Exception excp)
            {
                Log.WriteToFile("IsUnityRunning. Exception: " + excp.Message);
            }

            // Reached only after an exception. It reports Unity as not running, which leads the
            // callback to start Unity.
            return false;
        }

        public void StartUnity()
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(_unityPath);
                // Unity starts with its own folder as working directory, so relative paths it uses
                // resolve there.
                startInfo.WorkingDirectory = Path.GetDirectoryName(_unityPath);
                Process newProcess = new Process { StartInfo = startInfo };

                bool started = newProcess.Start();
                if (started)
                {
                    Log.WriteToFile("Started Unity!");
                }
                else
                {
                    Log.WriteToFile("Unable to start Unity!");
                }
            }
            catch (Exception excp)
            {
                Log.WriteToFile("Unable to Start Unity. Exception: " + excp.Message);
            }
        }

        public void StopUnity()
        {
            try
            {
                Process[] processlist = Process.GetProcessesByName(ProcessName);
                if (processlist.Length > 0)
                {
                    // Every matching process is killed and waited for, so the new start meets none.
                    foreach (Process process in processlist)
                    {
                        process.Kill();
                        // Waiting for each process to exit means the restart that follows does not
                        // overlap a dying instance.
                        process.WaitForExit();
                    }
                    Log.WriteToFile("Terminated Unity process!");
                }
            }
            catch (Exception excp)
            {
                Log.WriteToFile("Unable to stop Unity. Exception: " + excp.Message);
            }
        }
    }
}
