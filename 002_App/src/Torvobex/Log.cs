/*
 * Writes each message as one timestamped line, tagged with its importance, to the console and to
 * log.txt, through a single shared instance.
 */
using System;
using System.IO;

namespace Torvobex
{
    /// <summary>
    /// Writes each line, timed, to the console and to log.txt in ConfigDirectory.
    /// </summary>
    public class Log
    {
        public enum LogImportance
        {
            Minimal,
            Normal,
            Status
        }

        static Log instance = new Log();

        public static Log Instance { get { return instance; } }

        public void DoLog(LogImportance importance, string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + importance + "] " + message;
            // The lock keeps lines from parallel callers from interleaving. The directory is
            // created on every call, so logging still works if the directory is missing.
            lock (this)
            {
                Console.WriteLine(line);
                string directory = TheConfig.Instance.Config.ConfigDirectory;
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "log.txt"), line + Environment.NewLine);
            }
        }

        public void DoLogCode(LogImportance importance, string format, string arg)
        {
            DoLog(importance, string.Format(format, arg));
        }
    }
}
