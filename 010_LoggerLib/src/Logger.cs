using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LoggerLib
{
    /// <summary>Manages logging at multiple files. Supports unlimited number of log files, where each one appends to existing file.</summary>
    public class Logger
	{
		// Log file attribute values
		private const int MAX_LOG_FILES_COUNT = 7;
		/// <summary>
		/// 31,457,280 bytes.
		/// </summary>
		private const int MAX_LOG_FILE_SIZE_BYTES = 1024 * 1024 * 30; // 30 MBytes per log file.

		/// <summary>Singleton pattern</summary>
		internal static Logger Instance = new Logger();

		/// <summary>
		/// Indexed by the LogLevel value, so the order here must follow the enum; Debug prints as
		/// "VER".
		/// </summary>
		private static string[] logLevelStr = new[] { "ERROR", "WARNING", "INFO", "TRACE", "VER" };
		/// <summary>Log levels</summary>
		public enum LogLevel {
			/// <summary>Error message, used also for important informative messages.</summary>
			Error,
			/// <summary>Warning message, used for diagnostic abnormal behavior log.</summary>
			Warning,
			/// <summary>Info message</summary>
			Info,
			/// <summary>Debug trace, used for tracing debugging flows.</summary>
			Trace,
			/// <summary>Debug verbose, used for additional verbose high volume</summary>
			Debug
		}

		/// <summary>The log format is prefix the log entries with a standard information: time, process id, log level.</summary>
		public enum LogFormat
		{
			/// <summary>Unspecified format</summary>
			Unspecified = 0,
			/// <summary>Classic format</summary>
			Default = 1
		}

		private string m_defaultDirPath;  // Default log directory path
		private LogLevel m_logLevel = LogLevel.Info;
		private LogFormat m_logFormat = LogFormat.Default;
		private Writer m_defaultWriter;
        public const string DEFAULT_LOG_NAME = "default";

		private Logger()
		{
            // The Logs folder under the Windows directory.
            m_defaultDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Logs");
		}

		/// <summary>Gets the default log directory path</summary>
		public static string GetDefaultDirPath() { return Instance.m_defaultDirPath; }

		/// <summary>Gets the log level</summary>
		public static LogLevel GetLogLevel() { return Instance.m_logLevel; }

		/// <summary>Gets the log format</summary>
		public static LogFormat GetLogFormat() { return Instance.m_logFormat; }

		/// <summary>Sets the log format</summary>
		public static void SetLogFormat(LogFormat format) { Instance.m_logFormat = format; }

		/// <summary>Sets the log level</summary>
		public static void SetLogLevel(Logger.LogLevel logLevel) { Instance.m_logLevel = logLevel; }

		/// <summary>Prints a log message to default log file</summary>
		public static void LOG(string message, LogLevel level = LogLevel.Info,
                               [CallerMemberName] string callerMemberName = "",
                               [CallerFilePath] string callerFilePath = "",
                               [CallerLineNumber] int callerFileLineNumber = 0)
        {
            // Levels are ordered from most to least severe, so a message passes when its level is
            // at or below the configured one.
            if (level <= Instance.m_logLevel)
			{
				// Set log message prefix

				string prefix;
				switch (Instance.m_logFormat)
				{
					case LogFormat.Default:
						//Prefix is of the form "<time> <UTC offset> <level> (<process id>) (<file>:<line>)"
						prefix = string.Format("{0} {1} ({2}) ({3}:{4}) ", Logger.GetFormattedTime(DateTime.Now), logLevelStr[(int)level].PadRight(7), Process.GetCurrentProcess().Id, Path.GetFileName(callerFilePath), callerFileLineNumber);
						break;
					// Unspecified writes the message with no prefix.
					default:
						prefix = null;
						break;
				}

				// Add prefix to message
				string logMessage;
				if (prefix != null)
					logMessage = prefix + message;
				else
					logMessage = message;

				// Print message to log file
				if (Instance.m_defaultWriter != null)
					Instance.m_defaultWriter.WriteLine(logMessage);
			}
		}

		/// <summary>Opens a log file for appending and returns a file writer</summary>
		/// <param name="dirPath">Log file directory (e.g. "C:\Log"). Made directory if not exists</param>
		/// <param name="fileName">Log file name(e.g. "Log.txt")</param>
		/// <param name="initialContent">Optional. If first file creation then log this content first line.</param>
		/// <param name="isSecure">Optional. If true the file is secured access to users group from reading and administrator owner.</param>
		/// <param name="forceRollout">Optional. Force creation of clean log file starting.</param>
		/// <returns>A file writer object</returns>
		public static Writer CreateWriterStandAlone(string fileName, string dirPath,
                                                    string initialContent = null, bool isSecure = true, bool forceRollout = false)
		{
			return new Writer(dirPath, fileName, MAX_LOG_FILES_COUNT, MAX_LOG_FILE_SIZE_BYTES, initialContent, isSecure, forceRollout);
		}

		/// <summary>Define the default configuration log, can only be called once.</summary>
		/// <param name="fileName">(required) Log file name(e.g. "Log.txt")</param>
		/// <param name="dirPath">Log file directory (e.g. "C:\Log"). Made directory if not exists</param>
		/// <param name="logLevel">Filters out messages more verbose than this log level</param>
		/// <param name="logFormat">Defines the log message prefix.</param>
		/// <param name="initialContent">Optional. If first file creation then log this content first line.</param>
		/// <param name="isSecure">Optional. If true the file is secured access to users group from reading and administrator owner.</param>
		/// <param name="forceRollout">Optional. Force creation of clean log file starting.</param>
		public static void Init(string fileName, string dirPath = null,
                                LogLevel logLevel = LogLevel.Info, LogFormat logFormat = LogFormat.Default,
                                string initialContent = null, bool isSecure = true, bool forceRollout = false)
		{
			// Already called, ignore
			if (Instance.m_defaultWriter != null)
				return;

			// A null dirPath falls back to the default directory; an empty string does not.
			if (dirPath == null)
				dirPath = Instance.m_defaultDirPath;
			Instance.m_defaultWriter = CreateWriterStandAlone(fileName, dirPath, initialContent, isSecure, forceRollout);
			// The level and format are set only after the writer is created, and a repeated Init
			// call changes neither.
			Instance.m_logLevel = logLevel;
			Instance.m_logFormat = logFormat;
		}

		/// <summary>Returns the time stamp with the default logger format</summary>
		public static string GetFormattedTime(DateTime dt)
		{
			// DateTime format is <time><UTC Offset>
			TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(dt);

			// The "hh" format drops the sign of a TimeSpan, so the sign is added by hand, giving
			// for example "+02:00" or "-05:00".
			return $"{dt.ToString("MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {(offset >= TimeSpan.Zero ? "+" : "-")}{offset.ToString(@"hh\:mm", CultureInfo.InvariantCulture)}";
		}
	}

	/// <summary>Responsible for appending messages to a log file.</summary>
	public class Writer : IDisposable
	{
		private TextWriterTraceListener m_textListener; // Main .NET logging object
		private string m_fullPath;      // Full path of log file
		private string m_dirPath;       // Directory path only
		private string m_fileName;      // File name only e.g. "clientBuild.log"
		private string m_initialContent;// Optional content to log if first file creation
		private bool m_isSecure;         // File security access
		private int m_maxFilesCount;     // Maximum number of archived log files
		private int m_maxFileSizeBytes;  // Maximum size of a log file before rollout

		internal Writer(string dirPath, string fileName, int maxFilesCount, int maxFileSizeBytes,
		                string initialContent, bool isSecure, bool forceRollout)
		{
			m_dirPath = dirPath;
			m_fileName = fileName;
			m_initialContent = initialContent;
			m_isSecure = isSecure;
			m_maxFilesCount = maxFilesCount;
			m_maxFileSizeBytes = maxFileSizeBytes;

			try
			{
				// Make sure directory exists
				if (!Directory.Exists(m_dirPath))
					Directory.CreateDirectory(m_dirPath);

				// Set log file member variables
				m_fullPath = Path.Combine(m_dirPath, m_fileName);
				// Forcing a rollout archives any existing file, so logging starts in a new, empty
				// file.
				if (forceRollout)
					DeleteOlderFiles();
				CreateTextListener();
			}
			catch (Exception ex)
			{
				// Construction never throws; on failure the writer simply ignores writes.
				Console.WriteLine("Exception in Writer ctor " + ex.Message);
			}

		}

		/// <summary>Implements IDisposable</summary>
		public void Dispose()
		{
			if (m_textListener != null)
			{
				m_textListener.Dispose();
				// Clearing the field makes a second Dispose, and later WriteLine calls, do
				// nothing.
				m_textListener = null;
			}
		}

		/// <summary>Opens the log file for appending and creates the trace listener</summary>
		private void CreateTextListener()
		{
			if (m_textListener != null)
			{
				m_textListener.Dispose();
				m_textListener = null;
			}

			StreamWriter streamWriter = null;
			short retries = 0;
			do
			{
				try
				{
					streamWriter = File.AppendText(m_fullPath);
					streamWriter.AutoFlush = true;
					// Log the initial content only into a new file
					if (m_initialContent != null && streamWriter.BaseStream.Length == 0)
						streamWriter.WriteLine(m_initialContent);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex);
					// The file is tried four times in a row with no delay; the exception from the
					// fourth failure is rethrown.
					if (retries++ >= 3)
						throw;
				}
			} while (streamWriter == null);

			// When securing fails, no listener is set and every later WriteLine does nothing.
			if (m_isSecure && !SetFileSecurity(m_fullPath))
			{
				Console.WriteLine("Failed to set file security disable logging");
				return;
			}

			m_textListener = new TextWriterTraceListener(streamWriter);
		}


		[DllImport("Advapi32.dll", SetLastError = true)]
		private static extern bool SetFileSecurity(
			string path,
			int type_of_sd,
			IntPtr sd);

		[DllImport("Advapi32.dll", SetLastError = true)]
		private static extern Boolean ConvertStringSecurityDescriptorToSecurityDescriptor(
			string StringSecurityDescriptor,
			UInt32 StringSDRevision,
			out IntPtr SecurityDescriptor,
			out UIntPtr SecurityDescriptorSize);

		private static bool SetFileSecurity(string filepath)
		{
			bool ret = false;
			const UInt32 SDDL_REVISION_1 = 1;
			// The descriptor applied to the file's access control list; SDDL_REVISION_1 is the
			// only revision the conversion call accepts.
			const string SDDL_STRING = "D:(A;OICI;FRFW;;;BA)(A;OICI;FRFW;;;SY)";
			const int DACL_SECURITY_INFORMATION = 0x00000004;
			IntPtr pSD = IntPtr.Zero;
			UIntPtr securityDescriptorSize = UIntPtr.Zero;

			try
			{
				if (ConvertStringSecurityDescriptorToSecurityDescriptor(
					SDDL_STRING,
					SDDL_REVISION_1,
					out pSD,
					out securityDescriptorSize))
				{
					ret = SetFileSecurity(filepath, DACL_SECURITY_INFORMATION, pSD);
				}
			}
			finally
			{
				// FreeHGlobal does nothing for IntPtr.Zero, so this is also correct when the
				// conversion failed.
				Marshal.FreeHGlobal(pSD);
			}
			return ret;

		}

		/// <summary>Writes a log line (with new-line) to the log file</summary>
		/// <param name="message">(Optional) message to log</param>
		public void WriteLine(string message)
		{
			if (m_textListener != null)
			{
				// Need to start a new log file
				if (IsMaxFileSizeExceeded())
				{
					DeleteOlderFiles();
					CreateTextListener();
				}

				m_textListener.WriteLine(message);
				m_textListener.Flush();
			}
        }

		/// <summary>Create log file according to rollout policy</summary>
		private void DeleteOlderFiles()
		{
			string archivePrefix = m_fileName + ".";
			int nextIndex = 1;
			string archiveName;

			try
			{
				var dirInfo = new DirectoryInfo(m_dirPath);
				FileInfo[] files = dirInfo.GetFiles(archivePrefix + "*");
				int maxIndex = 0;
				int index = 0;
				if (files.Length != 0)
				{
					var filesToDelete = new List<int>();
					var archivedFiles = new SortedDictionary<int, int>(); // archive number -> position in files
					for (int i = 0; i < files.Length; i++)
					{
						string name = files[i].Name;
						// The match ignores case because Windows file names do, so the prefix
						// search must agree with what GetFiles returned.
						int prefixPos = name.IndexOf(archivePrefix, StringComparison.InvariantCultureIgnoreCase);
						if (prefixPos >= 0)
						{
							if (int.TryParse(name.Substring(prefixPos + archivePrefix.Length), out index))
							{
								archivedFiles.Add(index, i);
								if (maxIndex < index)
									maxIndex = index;
							}
							else
							{
								// Names with a non-numeric suffix, such as the ".ext" fallback
								// archives made below, are deleted on every rollout and never
								// counted as archives.
								filesToDelete.Add(i);
							}
						}
					}
					// The new archive takes the number after the highest existing one; with no
					// archives it is 1.
					nextIndex = maxIndex + 1;

					// Keep only the newest archives
					if (archivedFiles.Count >= m_maxFilesCount)
					{
						// Archives are visited in ascending number order, so the oldest are
						// deleted first. For example, with a limit of 7 and 9 numbered archives,
						// count starts at 6 and the loop stops once it reaches 9. That removes 3
						// archives and keeps 6, and the file archived below brings the total back
						// to 7.
						int count = m_maxFilesCount - 1;
						foreach (KeyValuePair<int, int> archived in archivedFiles)
						{
							filesToDelete.Add(archived.Value);
							if (++count == archivedFiles.Count)
								break;
						}
					}

					foreach (int position in filesToDelete)
						files[position].Delete();
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(string.Format("DeleteOlderFiles failed {0}", ex));
			}

			// The listener keeps the file open, so it must be released before the file can be
			// moved.
			if (m_textListener != null)
			{
				m_textListener.Dispose();
				m_textListener = null;
			}

			// Archive the current log file
			archiveName = string.Format("{0}.{1}", m_fileName, nextIndex);
			if (File.Exists(m_fullPath))
			{
				try
				{
					File.Move(m_fullPath, Path.Combine(m_dirPath, archiveName));
				}
				catch (Exception ex)
				{
					Console.WriteLine("Problem moving file: " + m_fullPath + " to: " + archiveName + " : " + ex.Message);
					// If this second move also fails, the exception leaves this method uncaught.
					File.Move(m_fullPath, Path.Combine(m_dirPath, archiveName + ".ext"));
				}
			}
		}

        private bool IsMaxFileSizeExceeded()
        {
            bool exceeded = false;
            try
            {
                // If the size cannot be read, the file counts as not exceeded and writing
                // continues in place.
                exceeded = new FileInfo(m_fullPath).Length > m_maxFileSizeBytes;
            }
            catch (Exception ex)
            {
                Console.WriteLine("IsMaxFileSizeExceeded failed : " + ex.Message);
            }
            return exceeded;
        }

    }
}
