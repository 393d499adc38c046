/*
 * Judges from a heartbeat file whether Unity is still alive. IsUnityRunning reads the first line
 * of the timestamp file as a date and subtracts it from the current time. Once that gap reaches
 * OFF_TIME minutes, it reports Unity as not running. Read failures fall back to the default
 * DateTime, which makes the gap years long.
 */
using System;
using System.IO;

namespace UnityWatchdog2
{
    class Uptime
    {
        /// <summary>
        /// Minutes a heartbeat may age before Unity counts as stopped.
        /// </summary>
        static int OFF_TIME = 5;

        private const string SubDirectory = @"C:\ADXBA\Unity\unit_uptime";
        private const string TimestampFile = @"C:\ADXBA\Unity\unit_uptime\timestampLog.txt";

        public Uptime()
        {
        }

        /// <summary>
        /// Returns false only when the heartbeat is at least OFF_TIME minutes old; an exception here
        /// reports true. A heartbeat that cannot be read counts as very old (see ReadTimeStampFile).
        /// </summary>
        public static bool IsUnityRunning()
        {
            try
            {
                DateTime timestampFileDT = ReadTimeStampFile();
                TimeSpan ts_now_LastLog = GetTSDiffNowAndLastDate(timestampFileDT);

                DateTime today = DateTime.Now;
                today = today.Date;

                // When the heartbeat is from an earlier date, Days is checked too, and this branch
                // returns without a log line. For example, a heartbeat at 23:58 checked at 00:04
                // is on a different date and 6 minutes old, so the result is false.
                if (today.CompareTo(timestampFileDT.Date) != 0)
                {
                    // its a different day
                    if(ts_now_LastLog.Days > 0 || ts_now_LastLog.Hours > 0 || ts_now_LastLog.Minutes >= OFF_TIME) //some minutes passed
                    {
                        return false ;
                    }
                }

                // On the same date Days is zero, so Hours and Minutes cover the gap. A heartbeat
                // at 10:00 checked at 10:07 gives Minutes 7, at least 5, so false; checked at
                // 10:04 it gives 4, so true.
                if (ts_now_LastLog.Hours > 0 || ts_now_LastLog.Minutes >= OFF_TIME) //some minutes passed
                {
                    Log.WriteToFile("Uptime. Unity Not Running. Minutes OFF: " + (int)ts_now_LastLog.TotalMinutes);
                    return false;
                }
            }
            catch (Exception excp)
            {
                Log.WriteToFile("Uptime, IsUnityRunning() Exception: " + excp.Message);
            }

            return true;
        }

        private static TimeSpan GetTSDiffNowAndLastDate(DateTime timestampFileDT)
        {
            try
            {
                DateTime now = DateTime.Now;

                return now.Subtract(timestampFileDT);
            }
            catch (Exception excp)
            {
                Log.WriteToFile("Uptime, GetTSDiffNowAndLastDate() Exception: " + excp.Message);
            }

            return new TimeSpan();
        }

        private static DateTime ReadTimeStampFile()
        {
            DateTime lastDatefound = new DateTime();

            try
            {
                if (File.Exists(TimestampFile))
                {
                    using (var sr = new StreamReader(TimestampFile))
                    {
                        string line = null;
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Only the first line is parsed, using the current culture's date
                            // format. A parse failure lands in the catch below, and an empty file
                            // leaves the default value.
                            lastDatefound = Convert.ToDateTime(line);
                            return lastDatefound;
                        }
                    }
                }
            }
            catch (Exception excp)
            {
                Log.WriteToFile("Unable to read timestamp file. Exception: " + excp.Message);
            }

            return lastDatefound;
        }
    }
}
