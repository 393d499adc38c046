using System;

namespace UnityWatchdog2
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                WindowConfig.HideWindow();

                DateTime dateNow = DateTime.Now;
                // Day and month are zero-padded, so each date gives its own name, e.g. "01122024".
                Log.Init(dateNow.Day.ToString("00") + dateNow.Month.ToString("00") + dateNow.Year.ToString());
                Log.WriteToFile("--------- Watchdog2 Started -------------");
                // Throws when no argument is given; the outer catch then logs it and ends the
                // program without starting the watchdog.
                Log.WriteToFile("Arguments passed: " + args[0]);

                Watchdog watchdog = new Watchdog(args[0]);
                // Keeps the process alive so the timer keeps firing; Main has no other loop.
                Console.ReadLine();
            }
            catch (Exception excp)
            {
                Log.WriteToFile("Program, Main() Exception: " + excp.Message);
            }

        }
    }
}
