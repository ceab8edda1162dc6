/*
 * The program log: each line goes to the log file in the data folder and to the Written event,
 * which the tray app keeps for the status window. Writing never throws; a log file that cannot be
 * written only loses the line on disk.
 */
using System;
using System.IO;
using System.Text;

namespace Eltanix {
    public enum Level { Info, Warn, Error }

    public static class Log {
        private static readonly object Lock = new object();
        /// <summary>Set at start to the data folder; empty means no file is written.</summary>
        public static string FilePath = "";
        public static event Action<DateTime, Level, string> Written;

        public static void Info(string m) { Write(Level.Info, m); }
        public static void Warn(string m) { Write(Level.Warn, m); }
        public static void Error(string m) { Write(Level.Error, m); }

        private static void Write(Level l, string m) {
            var t = DateTime.Now;
            lock (Lock) {
                try {
                    if (FilePath.Length > 0)
                        File.AppendAllText(FilePath, t.ToString("yyyy-MM-dd HH:mm:ss") + " " + l.ToString().ToUpperInvariant() + " " + m + Environment.NewLine, Encoding.UTF8);
                } catch (Exception) { }
            }
            try { Written?.Invoke(t, l, m); } catch (Exception) { }
        }
    }
}
