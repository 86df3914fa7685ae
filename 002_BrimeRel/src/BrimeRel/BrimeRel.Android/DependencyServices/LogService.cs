/*
 * Each Debug or Info call writes to Android's log and, while file logging is on, appends one
 * timestamped line to App.curlogFile. DeleteOldFile removes the other logstendo_ files in that
 * folder. One static lock serializes appends and deletion.
 */
using System;
using System.IO;
using Android.Util;
using BrimeRel.DependencyServices;

[assembly: Xamarin.Forms.Dependency(typeof(BrimeRel.Droid.DependencyServices.LogService))]
namespace BrimeRel.Droid.DependencyServices
{
    /// <summary>The app's log: Android's log, and the log file App.curlogFile names while App.isLogFileActive.</summary>
    public class LogService : ILogService
    {
        /// <summary>
        /// Static, so it covers every instance.
        /// </summary>
        static readonly object fileLock = new object();

        public void Debug(string tag, string message)
        {
            Log.Debug(tag, message);
            WriteToFile("D", tag, message);
        }

        public void Info(string tag, string message)
        {
            Log.Info(tag, message);
            WriteToFile("I", tag, message);
        }

        // The log files of the earlier runs, beside the current one.
        public void DeleteOldFile()
        {
            lock (fileLock)
            {
                foreach (string file in Directory.GetFiles(Path.GetDirectoryName(App.curlogFile), "logstendo_*.txt"))
                {
                    // The current run's file is kept, compared by full path.
                    if (file != App.curlogFile)
                        File.Delete(file);
                }
            }
        }

        void WriteToFile(string level, string tag, string message)
        {
            // Nothing goes to a file while logging is off or no file is named.
            if (!App.isLogFileActive || string.IsNullOrEmpty(App.curlogFile))
                return;
            lock (fileLock)
            {
                // Each line: local time to the millisecond, the level letter, "/", the tag, ": ",
                // the message, then CRLF.
                File.AppendAllText(App.curlogFile, string.Format("{0:yyyy/MM/dd HH:mm:ss:fff}", DateTime.Now) + " " + level + "/" + tag + ": " + message + "\r\n");
            }
        }
    }
}
