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
                // Day, month and year are not zero-padded, so 1/12 and 11/2 of the same year both
                // give the same name, e.g. "1122024".
                Log.Init(dateNow.Day.ToString() + dateNow.Month.ToString() + dateNow.Year.ToString());
                Log.WriteToFile("--------- Watchdog2 Started -------------");
                // Throws when no argument is given; the outer catch then ends the program without
                // starting the watchdog.
                Log.WriteToFile("Arguments passed: " + args[0]);

                Watchdog watchdog = new Watchdog(args[0]);
                // Keeps the process alive so the timer keeps firing; Main has no other loop.
                Console.ReadLine();
            }
            catch (Exception)
            { }

        }
    }
}
