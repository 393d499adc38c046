/*
 * Keeps a text log for each run. Init builds the file path from a date string and makes sure the
 * folder and file exist. WriteToFile then appends timestamped lines to that file. Both methods
 * share the static path fields, so Init must run first.
 */
using System;
using System.IO;

namespace UnityWatchdog2
{
    class Log
    {
        public static string preFilePath = "C:\\ADXBA\\Unity\\Logs\\Other\\";
        public static string preFileName = "Watchdog2_";
        public static string filename = "";
        public static string fullFilePath = "";
        public static void Init(string dateFile)
        {
            try
            {
                filename = preFileName + dateFile + ".txt";
                fullFilePath = preFilePath + filename;

                if (!Directory.Exists(preFilePath))
                {
                    Directory.CreateDirectory(preFilePath);
                }

                if (!File.Exists(fullFilePath))
                {
                    // Create returns an open stream, and disposing it at once releases the file so
                    // that later appends can open it.
                    File.Create(fullFilePath).Dispose();
                }
            }
            catch (Exception)
            { }
        }

        public static void WriteToFile(string data)
        {
            try
            {
                DateTime timeStamp = DateTime.Now;

                using (StreamWriter sw = File.AppendText(fullFilePath))
                {
                    sw.WriteLine(timeStamp.ToString() + " - " + data);
                }
            }
            catch (Exception)
            { }
        }
    }
}
