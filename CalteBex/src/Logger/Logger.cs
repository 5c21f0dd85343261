/*
 * Provides named file loggers, one per directory and base name. Each writes level-filtered lines,
 * with a time, thread and level header, to a timestamped file and can also echo them to the
 * console. GetInstance builds or returns the shared instance from a static dictionary under a
 * static lock and opens the first file, but file logging stays off until the caller sets
 * EnableLog. Every Log call goes through WriteFile under a per-instance lock. Every 51st file line
 * triggers a size check, and past MaxFileSize the file is closed and a new one opened, which also
 * deletes the oldest files beyond MaxFiles.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace CalteBex.Logger
{
    public class Logger
    {
        #region Defined Constants

        /// <summary>
        /// Lower numbers are more severe. A line is written when its level is at or below
        /// Threshold, so a Threshold of LOGINFO (5) passes warnings (4) but drops verbose lines
        /// (6).
        /// </summary>
        public const int LOGALL     = 99;
        public const int LOGDEBUG   = 8;
        public const int LOGTRACE   = 7;
        public const int LOGVERBOSE = 6;
        public const int LOGINFO    = 5;
        public const int LOGWARN    = 4;
        public const int LOGERROR   = 3;
        public const int LOGEXCEPTION= 2;
        public const int LOGNOTE    = 1;
        public const int LOGNONE    = 0;

        public const int   MAX_THRESHOLD         = 99;
        public const int   MIN_THRESHOLD         = 0;
        public const int   DEF_THRESHOLD         = LOGVERBOSE;
        public const int   DEF_CONSOLE_THRSHOLD  = LOGINFO;

        private const int DEF_MAX_FILE_COUNT    = 10;
        private const int DEF_MAX_FILE_SIZE     = 1000000;   // 1 MB
        /// <summary>
        /// WriteFile counts written lines and queries the real stream length only when this count
        /// is exceeded, so the size is checked once per 51 lines rather than on every write.
        /// </summary>
        private const int LINES_PER_SIZE_CHECK  = 50;
        
        private const string DEF_COMPANY        = "AlviTix";
        private const string LOG_FILE_EXTENSION = ".log";

        /// <summary>
        /// Month and day, then 24-hour time to the millisecond, with no year. Used in each line
        /// header.
        /// </summary>
        public const string TIME_FORMAT        = "MMdd_HH:mm:ss.fff";

        #endregion

        #region Private Static Variable

        /// <summary>
        /// Keyed by the normalized directory plus the base name, so repeated GetInstance calls with
        /// the same values share one Logger and its file.
        /// </summary>
        private static Dictionary<string, Logger> _logs; 
        private static Object _createLock;

        #endregion


        #region Constructor

        protected Logger(string basename, string logdir)
        {
            _logLock = new Object();

            BaseName = basename;
            LogDir   = logdir;

            // Plain concatenation, so logdir must already end with a backslash, which GetInstance
            // ensures.
            BasePath = LogDir + BaseName;
       
            Threshold = DEF_THRESHOLD;

            ConsoleThreshold = DEF_CONSOLE_THRSHOLD;

            MaxFiles = DEF_MAX_FILE_COUNT;
            MaxFileSize = DEF_MAX_FILE_SIZE;

            // Starts disabled, so nothing reaches the file until the caller sets EnableLog.
            EnableLog = false;
        }

        static Logger()
        {
            _createLock = new Object();

            _logs = new Dictionary<string,Logger>();

            // Console echo starts on only when a debugger is attached at type initialization.
            EnableConsole = Debugger.IsAttached;
            ConsoleThreshold = DEF_CONSOLE_THRSHOLD;
        }

        #endregion

        #region Static Public Properties

        public static bool EnableConsole
        {
            get;
            set;
        }

        public static int ConsoleThreshold
        {
            get;
            set;
        }

        #endregion

        #region Private Properties

        private StreamWriter LogFile
        {
            get;
            set;
        }

        private int NLines
        {
            get;
            set;
        }

        #endregion

        #region Public Properties

        public string LogDir
        {
            get;
            protected set;
        }

        public string BaseName
        {
            get;
            protected set;
        }

        public string BasePath
        {
            get;
            protected set;
        }

        public string LogFileName
        {
            get;
            protected set;
        }

        public int Threshold
        {
            get;
            set;
        }

        public int MaxFiles
        {
            get;
            set;
        }

        public long MaxFileSize
        {
            get;
            set;
        }

        public bool EnableLog
        {
            get;
            set;
        }

        #endregion

        // Factory creation
        //
        public static Logger GetInstance(string basename=null, string logdir=null)
        {
            if (string.IsNullOrEmpty(basename))
            {
                // The default base name is the entry assembly name, or else the process name.
                basename = GetAppName();
            }
            if (string.IsNullOrEmpty(logdir))
            {
                // Defaults to the working directory. A trailing backslash is added below, so
                // "logs" and "logs\" give the same key and path.
                logdir = ".\\";
            }
            else if (!logdir.EndsWith("\\"))
            {
                logdir = logdir + "\\";
            }

            string key = logdir + basename;
            Logger log = null;

            // create the Logger

            lock (_createLock)
            {
                if (_logs.ContainsKey(key))
                {
                    log = _logs[key];
                }
                else
                {
                    log = new Logger(basename, logdir);
                    // The logger is cached before its file opens, so a failed open still leaves a
                    // Logger with no file, which then writes to the console only.
                    _logs.Add(key, log);

                    // Open the file

                    try
                    {
                        // Create the log directory if necessary
                        if (!Directory.Exists(logdir))
                            Directory.CreateDirectory(logdir);

                        log.OpenFile();
                    }
                    catch (Exception ex)
                    {
                        LogConsole(LOGERROR, ": Unable to create log directory '" + logdir + "': " + ex.Message);
                    }
                }
            }

            // return it

            return log;
        }

        /// <summary>
        /// Log messages
        /// </summary>
        /// <param name="level"></param>
        /// <param name="line"></param>
        public void Log(int level, string line)
        {
            Log(level, line, true);
        }

        public void LogTrace(string line)
        {
            Log(LOGTRACE, line);
        }

        public void LogDebug(string line)
        {
            Log(LOGDEBUG, line);
        }

        public void LogVerbose(string line)
        {
            Log(LOGVERBOSE, line);
        }

        public void LogInfo(string line)
        {
            Log(LOGINFO, line);
        }

        public void LogWarn(string line)
        {
            Log(LOGWARN, line);
        }

        public void LogError(string line)
        {
            Log(LOGERROR, line);
        }

        public void LogNote(string line)
        {
            // Notes are written bare, without the time and level header.
            Log(LOGNOTE, line, false);
        }

        public void LogEx(Exception ex, string line="Exception caught:", bool stackTrace = true)
        {
            LogEx(LOGEXCEPTION, ex, line, stackTrace);
        }

        /// <summary>
        /// Log to file and console
        /// </summary>
        /// <param name="level"></param>
        /// <param name="line"></param>
        /// <param name="addHeader"></param>
        public void Log(int level, string line, bool addHeader=true)
        {
            // Both the instance Threshold and at least one enabled output must allow the line.
            // ConsoleThreshold is not consulted here, only in LogConsole.
            if (level <= Threshold)
            {
                if (EnableLog || EnableConsole)
                {
                    string preline = string.Empty;
                    if (addHeader)
                    {
                        // The header is built before the lock is taken, so its timestamp marks the
                        // call, not the moment of writing.
                        preline = GetHeader(level);
                    }

                    // Serializes the write, the line counter and any file rotation inside
                    // WriteFile across threads.
                    lock (_logLock)
                    {
                        WriteFile(preline + line);
                    }
                }
            }
        }

        public void LogEx(int level, Exception ex, string line, bool stackTrace)
        {
            // The caller's line comes first, then the exception message indented on its own line,
            // then the stack trace. A null exception logs just the line.
            StringBuilder sb = new StringBuilder();

            if (!String.IsNullOrEmpty(line))
            {
                sb.Append(line);
            }

            if (ex != null)
            {
                if (!String.IsNullOrEmpty(ex.Message))
                {
                    sb.Append(Environment.NewLine + "   " + ex.Message);
                }
                if (stackTrace)
                {
                    sb.Append(Environment.NewLine + ex.StackTrace);
                }
            }

            // Goes through the headered Log, so level filtering applies. At LOGEXCEPTION (2), the
            // entry shows whenever Threshold is 2 or more.
            Log(level, sb.ToString());
        }

        /// <summary>
        /// Log to Console and file
        /// </summary>
        /// <param name="level"></param>
        /// <param name="line"></param>
        public static void LogConsole(int level, string line)
        {
            if (level <= ConsoleThreshold)
            {
                string text = string.Empty;

                // Levels 3 and below (error, exception, note, none) get the "**>" prefix, and less
                // severe levels get "-->".
                if (level <= LOGERROR)
                {
                    text += "**> " + line;
                }
                else
                {
                    text += "--> " + line;
                }

                try
                {
                    // Skipped under a debugger, so these messages do not reach the console while
                    // debugging.
                    if (!Debugger.IsAttached)
                    {
                        Console.WriteLine(text);
                    }
                }
                catch { }
            }
        }

        #region Private Methods

        // Local logging support
        //
        private void WriteLine(int level, string line)
        {
            // log to file
            if (level <= Threshold)
            {
                if (EnableLog || EnableConsole)
                {
                    // Unlike Log, this adds no header and takes no lock. OpenFile uses it for the
                    // blank line after its notes.
                    WriteFile(line);
                }
            }
        }

        private bool OpenFile()
        {
            try
            {
                // Closing any current file first lets OpenFile also serve as the rotation step.
                CloseFile();

                // Create the log directory if necessary
                if (!string.IsNullOrEmpty(LogDir) && !Directory.Exists(LogDir))
                    Directory.CreateDirectory(LogDir);

                // Clean up log files if necessary
                CleanUpLogFiles(-1);

                // Create a new log file
                LogFileName = BasePath + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + LOG_FILE_EXTENSION;
                // The name carries a timestamp to the second. CleanUpLogFiles(-1) above keeps
                // MaxFiles - 1 older files so that, with this new one, at most MaxFiles remain: 9
                // old plus 1 new for the default of 10.
                LogFile = new StreamWriter(LogFileName);
                LogFile.AutoFlush = true;     // enable every line flush

                NLines = 0;

                // Notes written here won't show in the log, because EnableLog is still false
                this.Log(LOGNOTE, DateTime.Now.ToString("dddd, MMMM dd, yyyy"));
                this.Log(LOGNOTE, "Log file created: " + LogFileName);
                if (Debugger.IsAttached)
                    Log(LOGNOTE, "Running under the debugger");
                this.WriteLine(LOGNOTE, "");
            }
            catch (Exception ex)
            {
                // A failure before the writer is created leaves LogFile null, so later lines fall
                // back to the console.
                if (String.IsNullOrEmpty(LogFileName))
                {
                    LogFileName = "unknown";
                }
                LogConsole(LOGERROR, LogFileName + ": Unable to open log file: " + ex.Message);
            }

            // Returns whether a writer is open. GetInstance does not use the result.
            return LogFile != null;
        }

        private void CloseFile()
        {
            if (LogFile != null)
            {
                try
                {
                    // Written while the file is still open. It reaches the file only when
                    // EnableLog is on.
                    Log(LOGNOTE, "Log file closed");
                    LogFile.Close();
                    LogFile.Dispose();
                    LogFile = null;
                    NLines = 0;
                }
                catch (Exception ex)
                {
                    if (String.IsNullOrEmpty(LogFileName))
                    {
                        LogFileName = "unknown";
                    }
                    LogConsole(LOGWARN, LogFileName + ": Exception trying to Close log file: " + ex.Message);
                }
            }
        }

        private void WriteFile(string line)
        {
            // With no open file, every line goes to the console, whatever EnableConsole says.
            bool write_console = LogFile == null;

            // write to the log file, if enabled
            if (!write_console)
            {
                if (EnableLog)
                {
                    try
                    {
                        int nlines = NLines + 1;
                        NLines = nlines;

                        // Check the log size periodically
                        if (nlines > LINES_PER_SIZE_CHECK)
                        {
                            // The count is reset before LimitFileSize runs because LimitFileSize
                            // logs through Log. That re-enters WriteFile on this thread (the lock
                            // is reentrant) and would otherwise trigger another check. The 51st
                            // write since a reset is the one that triggers the check.
                            NLines = 0;
                            LimitFileSize();
                        }

                        // Write to the file
                        LogFile.WriteLine(line);
                    }
                    catch (Exception ex)
                    {
                        // After a write failure, the line still goes to the console below.
                        write_console = true;

                        if (String.IsNullOrEmpty(LogFileName))
                        {
                            LogFileName = "unknown";
                        }
                        LogConsole(LOGERROR, LogFileName + ": Exception trying to write log file: " + ex.Message);
                    }
                }
            }

            // log to the console
            if (write_console || EnableConsole)
            {
                try
                {
                    // If we're being watched and traced, then don't write console
                    if (!Debugger.IsAttached)
                        Console.WriteLine(line);
                }
                catch { }
            }
        }

        // Delete old log files if we have too many
        //
        private void CleanUpLogFiles(int correction)
        {
            if (Directory.Exists(LogDir))
            {
                // Names end in a yyyyMMdd_HHmmss stamp, so sorting them as strings orders them by
                // age. Reversed, the newest come first, and every file from index MaxFiles +
                // correction onward is deleted. With MaxFiles 10 and correction -1, indices 9 and
                // up go, leaving the 9 newest.
                string[] log_names = Directory.GetFiles(LogDir, BaseName + "_*.log");

                Array.Sort(log_names);
                Array.Reverse(log_names);

                for (int i = MaxFiles + correction; i < log_names.Length; ++i)
                {
                    try
                    {
                        System.IO.File.Delete(log_names[i]);
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is logged, and the loop continues with the next file.
                        LogError(log_names[i] + " : Unable to delete: " + ex.Message);
                    }
                }
            }
        }

        private void LimitFileSize()
        {
            if (LogFile != null)
            {
                try
                {
                    LogFile.Flush();
                    NLines = 0;
                    // After Flush, the stream length counts everything written, so it gives the
                    // current file size in bytes.
                    long nbytes = LogFile.BaseStream.Length;

                    // With the default of 1000000, a file that has grown past that many bytes is
                    // closed and replaced. Because the check runs only every 51 lines, a file can
                    // exceed the limit by up to that many lines.
                    if (nbytes > this.MaxFileSize)
                    {
                        // Written into the old file before it is closed.
                        LogNote("Log file has reached maximum size");

                        // restart the log file
                        CloseFile();
                        OpenFile();
                    }
                }
                catch (Exception ex)
                {
                    LogError("Exception while starting new log file: " + ex.Message);
                }
            }
        }

        private static string GetHeader(int level)
        {
            string time = System.DateTime.Now.ToString(TIME_FORMAT);
            // Ids are padded to 2 characters and names to 9 so headers line up. Longer names are
            // not cut.
            string threadid = Thread.CurrentThread.ManagedThreadId.ToString().PadLeft(2);

            string threadname;

            if (String.IsNullOrEmpty(Thread.CurrentThread.Name))
            {
                threadname = "NoName   ";
            }
            else
            {
                threadname = Thread.CurrentThread.Name.PadRight(9);
            }

            // For thread 7 named Worker at level 5, the result reads "<time> ( 7,Worker   ) INFO
            // : ".
            return time + " (" + threadid + "," + threadname + ") " + GetLevelString(level) + ": ";
        }

        public static string GetLevelString(int level)
        {
            switch (level)
            {
                case LOGDEBUG:
                    return "DEBUG  ";

                case LOGTRACE:
                    return "TRACE  ";

                case LOGVERBOSE:
                    return "VERBOSE";

                case LOGINFO:
                    return "INFO   ";

                case LOGWARN:
                    return "WARNING";

                case LOGERROR:
                    return "**ERROR";

                case LOGEXCEPTION:
                    // This label is 10 characters and the default "LVL_n " varies, unlike the
                    // 7-character labels.
                    return "*EXCEPTION";

                case LOGNOTE:
                    return "NOTE   ";

                // this should never be written
                case LOGALL:
                    return "ALL    ";

                default:
                    return "LVL_" + level.ToString() + " ";
            }
        }

        private static string GetDefaultLogDir(string subdir = null)
        {
            string logdir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            logdir += GetAppName();
            if (!string.IsNullOrEmpty(subdir))
            {
                logdir = logdir + "\\" + subdir;
            }
            // Ends with a backslash, the form GetInstance and the constructor expect.
            logdir = logdir + "\\logs\\";

            return logdir;
        }

        private static string GetAppName()
        {
            string about = Assembly.GetEntryAssembly().GetName().Name;

            // If no log file name is specified, use the assembly name,
            // or, if the assembly name is blank, use the process name
            if (string.IsNullOrEmpty(about))
            {
                about = Process.GetCurrentProcess().ProcessName;
            }

            return about;
        }

        private static string GetCompanyName()
        {
            string company = "";

            // get the current name of the company

            foreach (Attribute attribute in Attribute.GetCustomAttributes(Assembly.GetEntryAssembly()))
            {
                // Exact type match. The first AssemblyCompanyAttribute found supplies the name,
                // and with none or an empty one the built-in default is used.
                if (attribute.GetType() == typeof(AssemblyCompanyAttribute))
                {
                    company = ((AssemblyCompanyAttribute)attribute).Company;
                    break;
                }
            }

            if (string.IsNullOrEmpty(company))
            {
                company = DEF_COMPANY;
            }

            return company;
        }

        #endregion

        #region More Private Variables

        // Object locks
        private Object _logLock;

        #endregion

    }
}
