using System;

namespace BrimeRel.Models
{
    /// <summary>The APP's log: to the platform log (App.Log) once it is set, else to the console.</summary>
    public static class LoggerHelper
    {
        public enum eLogLevel
        {
            Trace,
            Info,
            Warn,
            Error,
            Fatal
        }

        public static void Log(eLogLevel level, string tag, string message)
        {
            if (App.Log != null)
            {
                App.Log.Info(tag, level + ": " + message);
            }
            else
            {
                Console.WriteLine(tag + " " + level + ": " + message);
            }
        }
    }
}
