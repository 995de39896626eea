// Stand-in for the maker's Crestron.Net.Utils.DbgTrace: appends timestamped lines to LogFilePath.
using System;
using System.IO;
using Microsoft.Win32;

namespace Crestron.Net.Utils
{
	public static class DbgTrace
	{
		const int LevelInformation = 1, LevelVerbose = 2, LevelLocal = 3;
		static readonly object ms_syncObj = new object();
		static string ms_strLogFilePath;
		static int ms_iLogEntryCount;

		public static int LogLevel { get; set; } = LevelInformation;
		public static string LogFilePath { get { return ms_strLogFilePath; } }

		public static void SetLogFilePath(string path, bool bAppend)
		{
			lock (ms_syncObj) {
				ms_strLogFilePath = path;
				if (!bAppend) {
					File.WriteAllText(path, "");
				}
			}
		}

		public static void ResetLogEntryCount()
		{
			lock (ms_syncObj) {
				ms_iLogEntryCount = 0;
			}
		}

		public static void InitLogSessionHead()
		{
			Write("HEAD", "==== Log session started, process {0}, log level {1} ====", System.Diagnostics.Process.GetCurrentProcess().Id, LogLevel);
		}

		public static void InitLogLevelSettings(string registryKey, string valueName)
		{
			try {
				using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(registryKey)) {
					object value = (rk == null) ? null : rk.GetValue(valueName);
					if (value != null) {
						LogLevel = Convert.ToInt32(value);
					}
				}
			}
			catch (Exception e) {
				TraceError("Exception in InitLogLevelSettings, err={0}", e.Message);
			}
		}

		public static void TraceError(string format, params object[] args) { Write("ERROR", format, args); }
		public static void TraceAlways(string format, params object[] args) { Write("ALWAYS", format, args); }
		public static void TraceInformation(string format, params object[] args) { WriteAtLevel(LevelInformation, "INFO", format, args); }
		public static void TraceVerbose(string format, params object[] args) { WriteAtLevel(LevelVerbose, "VERBOSE", format, args); }
		public static void TraceLocal(string format, params object[] args) { WriteAtLevel(LevelLocal, "LOCAL", format, args); }

		static void WriteAtLevel(int iLevel, string strKind, string format, object[] args)
		{
			if (LogLevel >= iLevel) {
				Write(strKind, format, args);
			}
		}

		static void Write(string strKind, string format, params object[] args)
		{
			try {
				lock (ms_syncObj) {
					if (string.IsNullOrEmpty(ms_strLogFilePath)) {
						return;
					}
					string text = (args == null || args.Length == 0) ? format : string.Format(format, args);
					using (StreamWriter log = new StreamWriter(new FileStream(ms_strLogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))) {
						log.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}", DateTime.Now, ++ms_iLogEntryCount, strKind, text);
					}
				}
			}
			catch (Exception) {
			}
		}
	}
}
