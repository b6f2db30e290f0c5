/*
 * Writes a plain-text log file. SetFileName must run first: it builds the file path, gathers
 * assembly, process and operating-system details, and writes a banner, and every later write goes
 * to that path. The level methods prefix the caller's member name and line number.
 * WriteFormattedLog then adds the process id, date, time and a level tag, and WriteLine appends
 * the finished line under a lock. Each write opens, appends and closes the file, so nothing stays
 * open between calls, and write failures are reported only on the console and never reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CSharpUtils.CSLogger
{
    [ComVisible(false)]
    public class Logger : ILogger
    {
        private enum LogLevel
        {
            TRACE,
            INFO,
            DEBUG,
            WARNING,
            ERROR,
            FATAL
        }

        /// <summary>
        /// Per-instance lock: it orders writes from threads sharing this Logger, but not writes
        /// from other Logger instances or other processes to the same file.
        /// </summary>
        private readonly object fileLock = new object();

        /// <summary>
        /// Null until SetFileName runs; a write before that fails inside WriteLine and is only
        /// reported on the console. Assigning it directly skips the banner.
        /// </summary>
        public string log_fle_path { get; set; }
        private const string FILE_EXT = ".log";

        /// <summary>
        /// In .NET custom formats the slash is replaced by the current culture's date separator, so
        /// the written separator can differ from a slash.
        /// </summary>
        private const string datetimeFormat = "dd/MM/yyyy";
        /// <summary>
        /// Built by InitGlobalparamsForLog and read by InitLogHeader; null until SetFileName runs.
        /// </summary>
        Dictionary<string, string> GlobalDiagnosticsContext;

        /// <summary>
        /// Example: Filename app with folder C:\logs gives C:\logs\app.log. With append false, an
        /// existing file is truncated by the first line. For a missing file, append is forced
        /// false, so a new file always starts with the creation line.
        /// </summary>
        public void SetFileName(string Filename, string logFleDirectoryPath, bool append = true)
        {
            // Runs first so the dictionary exists before InitLogHeader reads it; an exception here
            // escapes SetFileName before the path is set.
            InitGlobalparamsForLog();
            log_fle_path = logFleDirectoryPath + @"\" + Filename + FILE_EXT;
            // Creates any missing folders and does nothing if the folder exists, so the
            // StreamWriter in WriteLine does not fail on a missing directory.
            System.IO.Directory.CreateDirectory(logFleDirectoryPath);
            string text = log_fle_path + " is created.";
            if (!File.Exists(log_fle_path))
            {
                append = false;
            }
            if (!append)
            {
                WriteLine(System.DateTime.Now.ToString(datetimeFormat) + " " + text, false);
            }
            // The banner is appended after the optional creation line, so each SetFileName call
            // adds one banner to the file.
            InitLogHeader();
        }
        private void InitLogHeader()
        {
            WriteLine("\n\n****************************************************************************************************************************", true);
            // InitGlobalparamsForLog adds all five keys, so the detail block normally prints; the
            // two star lines are written either way.
            if (GlobalDiagnosticsContext.ContainsKey("Application") && GlobalDiagnosticsContext.ContainsKey("Version") && GlobalDiagnosticsContext.ContainsKey("ProcessFullpath") && GlobalDiagnosticsContext.ContainsKey("BuildTimestamp") && GlobalDiagnosticsContext.ContainsKey("OsName"))
            {
                // Embedded newline characters split this into one line per detail, each indented
                // with three tabs; the product name is fixed text.
                string text = string.Format("\t\t\tLogging started from: [{0}] \n\t\t\tProduct Name: Evdeza Assist \n\t\t\tApplication: {1} \n\t\t\tVersion: {2} \n\t\t\tProcess path: {3} \n\t\t\tBuildTimestamp: {4} \n\t\t\tOs Details: {5}", System.DateTime.Today.ToString(datetimeFormat), GlobalDiagnosticsContext["Application"], GlobalDiagnosticsContext["Version"], GlobalDiagnosticsContext["ProcessFullpath"], GlobalDiagnosticsContext["BuildTimestamp"], GlobalDiagnosticsContext["OsName"]);
                WriteLine(text, true);
            }
            WriteLine("****************************************************************************************************************************\n", true);
        }

        private void InitGlobalparamsForLog()
        {
            // Assembly.GetExecutingAssembly is the assembly containing Logger, so Application and
            // Version describe this library rather than the host program when the two differ.
            GlobalDiagnosticsContext = new Dictionary<string, string>
            {
                { "Application", Assembly.GetExecutingAssembly().GetName().Name },
                { "Version", Assembly.GetExecutingAssembly().GetName().Version.ToString() },
                { "ProcessFullpath", System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName }
            };
            OperatingSystem os = Environment.OSVersion;
            string osDetails = string.Format("Version:{0} - Name: {1} ", os.VersionString, new Microsoft.VisualBasic.Devices.ComputerInfo().OSFullName);
            GlobalDiagnosticsContext.Add("OsName", osDetails);
            // BuildTimestamp is the creation time of the assembly file on this disk, which copying
            // or installing resets; it is formatted with the current culture's default pattern.
            System.IO.FileInfo fi = new System.IO.FileInfo(Assembly.GetExecutingAssembly().Location);
            DateTime creationDate = fi.CreationTime;
            GlobalDiagnosticsContext.Add("BuildTimestamp", creationDate.ToString());
        }

        public void Debug(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0)
        {
        }

        public void Error(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0)
        {
            WriteFormattedLog(LogLevel.ERROR, string.Format("[{1}@{0}] {2}", LineNumber, methodName, text));
        }
        public void Fatal(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0)
        {
            WriteFormattedLog(LogLevel.FATAL, string.Format("[{1}@{0}] {2}", LineNumber, methodName, text));
        }

        public void Info(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0)
        {
            WriteFormattedLog(LogLevel.INFO, string.Format("[{1}@{0}] {2}", LineNumber, methodName, text));
        }

        public void Trace(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0)
        {
            WriteFormattedLog(LogLevel.TRACE, string.Format("[{1}@{0}] {2}", LineNumber, methodName, text));
        }

        public void Warning(string text, [CallerMemberName] string methodName = "", [CallerLineNumber] int LineNumber = 0)
        {
            WriteFormattedLog(LogLevel.WARNING, string.Format("[{1}@{0}] {2}", LineNumber, methodName, text));
        }

        private void WriteLine(string text, bool append = true)
        {
            try
            {
                // Null or empty text is dropped before the file is touched.
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                lock (fileLock)
                {
                    // Opening per line releases the file right after writing; append false
                    // truncates the file, which only SetFileName requests.
                    using (StreamWriter writer = new StreamWriter(log_fle_path, append: append, Encoding.UTF8))
                    {
                        writer.WriteLine(text);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps logging failures, including a null path, from interrupting
                // the caller.
                Console.WriteLine("Exception Occurred in LOG : " + ex.Message);
            }
        }

        private void WriteFormattedLog(LogLevel level, string text)
        {
            string textForLog;
            // Date and time come from two separate reads of the clock; the time shows hours,
            // minutes, seconds and four fractional-second digits.
            string dt = System.DateTime.Now.ToString(datetimeFormat);
            string tm = System.DateTime.Now.ToString("HH:mm:ss:ffff");
            string processId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            // Each level puts its bracketed tag after the process id, date and time, and the
            // caller's [member@line] text follows directly after the tag.
            switch (level)
            {
                case LogLevel.TRACE:
                    textForLog = processId + " " + dt + " " + tm + " [TRACE]\t";
                    break;
                case LogLevel.INFO:
                    textForLog = processId + " " + dt + " " + tm + " [INFO]\t";
                    break;
                case LogLevel.DEBUG:
                    textForLog = processId + " " + dt + " " + tm + " [DEBUG]\t";
                    break;
                case LogLevel.WARNING:
                    textForLog = processId + " " + dt + " " + tm + " [WARNING]";
                    break;
                case LogLevel.ERROR:
                    textForLog = processId + " " + dt + " " + tm + " [ERROR]\t";
                    break;
                case LogLevel.FATAL:
                    textForLog = processId + " " + dt + " " + tm + " [FATAL]\t";
                    break;
                default:
                    textForLog = dt + " " + tm;
                    break;
            }
            WriteLine(textForLog + text);
        }
    }
}
