/*
 * Static file logger that writes timestamped, leveled lines to revit-exporter.log in a log folder
 * under local application data. Open must be called once before writes take effect. Until then,
 * and after Close, WriteLine fails on the null file and the error is swallowed. UserWarn also
 * records messages in a list between StartCollectingWarnings and StopCollectingWarnings.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ElteRo {
    static class Logger {
        private static bool open = false;
        private static List<string> collectWarnings = null;
        private static StreamWriter file = null;

        public static void Open() {
            if (open) {
                // A second Open without a Close throws.
                throw new Exception("Cannot open more than one logger.");
            }
            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fennorix", "log");
            string logPath = Path.Combine(logFolder, "revit-exporter.log");
            Directory.CreateDirectory(logFolder);

            var logFile = new FileInfo(logPath);
            // A log over 1024 * 1024 * 2 = 2,097,152 bytes is moved to a .1 backup, so only one
            // old log is kept.
            if (logFile.Exists && logFile.Length > 1024 * 1024 * 2) {
                var backupPath = Path.Combine(logFolder, "revit-exporter.log.1");
                if (File.Exists(backupPath)) {
                    File.Delete(backupPath);
                }
                File.Move(logPath, backupPath);
            }

            file = File.AppendText(logPath);
            // AutoFlush makes each line reach the file right away.
            file.AutoFlush = true;

            open = true;
        }
        public static void Close() {
            if (open) {
                open = false;
                // Close discards any warnings being collected.
                collectWarnings = null;
                try {
                    if (file != null) {
                        file.Dispose();
                    }
                }
                catch (Exception) {
                }
                finally {
                    file = null;
                }
            }
        }
        private static string GetTimestamp() {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff");
        }
        /// <summary>
        /// All write errors are swallowed, so logging never throws to the caller.
        /// </summary>
        private static void WriteLine(string level, string message) {
            try {
                file.WriteLine($"{GetTimestamp()} [{level}] {message}");
            }
            catch {
            }
        }
        public static void Exception(string message, Exception exception) {
            WriteLine("ERROR", message);
            WriteLine("Exception info", exception.ToString());
        }
        public static void Error(string message) {
            WriteLine("ERROR", message);
        }
        public static void Warn(string message) {
            WriteLine("WARN", message);
        }
        public static void UserWarn(string message) {
            WriteLine("WARN", message);
            collectWarnings?.Add(message);
        }
        public static void Info(string message) {
            WriteLine("INFO", message);
        }
        public static void Debug(string message) {
            WriteLine("DEBUG", message);
        }

        /// <summary>
        /// Calling this again discards the earlier list.
        /// </summary>
        public static void StartCollectingWarnings() {
            collectWarnings = new List<string>();
        }
        /// <summary>
        /// Returns null if collection was not started.
        /// </summary>
        public static List<string> StopCollectingWarnings() {
            var result = collectWarnings;
            collectWarnings = null;
            return result;
        }
    }
}
