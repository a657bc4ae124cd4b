/*
 * Keeps one process-wide log file that Open must create before lines are written and Close
 * releases. Open moves an oversized log aside as a single backup and then appends with autoflush.
 * Every write adds a timestamp and level and swallows failures, and UserWarn also records messages
 * between StartCollectingWarnings and StopCollectingWarnings.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ElteRo {
	static class Logger {
		static bool open;
		static List<string> collectWarnings;
		static StreamWriter file;

		public static void Open() {
			if (open) {
				throw new Exception("Cannot open more than one logger.");
			}
			// Logs go to %LOCALAPPDATA%\Fennorix\log.
			var logfileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Fennorix", "log");
			const long maxLogFileSize = 2 * 1024 * 1024;
			var currentLogfile = Path.Combine(logfileDir, "revit-exporter.log");
			Directory.CreateDirectory(logfileDir);
			// A 3 MiB log exceeds the 2 MiB limit, so it replaces any older .1 backup and
			// AppendText starts a new file, which keeps at most two log files.
			if (File.Exists(currentLogfile) && new FileInfo(currentLogfile).Length > maxLogFileSize) {
				var prevLogfile = Path.Combine(logfileDir, "revit-exporter.log.1");
				if (File.Exists(prevLogfile)) {
					File.Delete(prevLogfile);
				}
				File.Move(currentLogfile, prevLogfile);
			}
			file = File.AppendText(currentLogfile);
			// AutoFlush puts each line on disk as soon as it is written.
			file.AutoFlush = true;
			open = true;
		}

		public static void Close() {
			if (open) {
				// Resetting open lets Open be called again, and errors from disposing the file are
				// ignored.
				open = false;
				collectWarnings = null;
				try {
					file.Dispose();
				} catch (Exception) {
				} finally {
					file = null;
				}
			}
		}

		static string GetTimestamp() {
			return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff");
		}

		static void WriteLine(string level, string message) {
			// The catch-all drops every failed write, including calls made before Open while file
			// is still null.
			try {
				file.WriteLine($"{GetTimestamp()} [{level}] {message}");
			} catch {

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
			// Messages are only gathered while a collection list exists.
			collectWarnings?.Add(message);
		}

		public static void Info(string message) {
			WriteLine("INFO", message);
		}

		public static void Debug(string message) {
			WriteLine("DEBUG", message);
		}

		public static void StartCollectingWarnings() {
			collectWarnings = new List<string>();
		}

		/// <summary>
		/// Returns null if collecting was never started, and clears the list so later warnings are
		/// no longer gathered.
		/// </summary>
		public static List<string> StopCollectingWarnings() {
			var tmp = collectWarnings;
			collectWarnings = null;
			return tmp;
		}
	}
}
