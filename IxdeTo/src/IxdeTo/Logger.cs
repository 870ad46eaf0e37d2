/*
 * Static logging to an append-mode file in the temp folder. It opens lazily on the first message
 * and stays open until CloseStream. Error, Warning and Info add the level plus the caller's file
 * and line, using compiler-supplied caller info. Instance exposes the same calls through ILogger.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Rhino;
using System.Runtime.CompilerServices;
using JalriMex;

namespace IxdeTo
{
    public class Logger : ILogger // Rhinocommon doesn't provide appripriate logging method
    {
        /// <summary>
        /// Created on first access of Instance and kept for the process.
        /// </summary>
        private static ILogger s_instance;
        public static ILogger Instance
        {
            get
            {
                if(s_instance == null)
                {
                    s_instance = new Logger();
                }
                return s_instance;
            }
        }

        #region ILogger implementation
        /// <summary>
        /// Because these call the static methods from here, the recorded caller file and line are
        /// this file's, not the interface caller's.
        /// </summary>
        public void IError(string msg)
        {
            Error(msg);
        }

        public void IWarning(string msg)
        {
            Warning(msg);
        }

        public void IInfo(string msg)
        {
            Info(msg);
        }
        #endregion

        /// <summary>
        /// Only Warning checks this flag; errors and info are always written.
        /// </summary>
        public static bool SuppressWarnings;




        public static void Error(string message, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            WriteLine("[ERR " + sourceFilePath + ":" + sourceLineNumber + "]: " + message);
        }

        public static void Warning(string message, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            if (SuppressWarnings == true)
                return;
            WriteLine("[WRN " + sourceFilePath + ":" + sourceLineNumber + "]: " + message);
        }

            public static void Info(string message, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            WriteLine("[NFO " + sourceFilePath + ":" + sourceLineNumber + "]: " + message);
        }

        /// <summary>
        /// Calls are removed from non-DEBUG builds, and output goes to the Rhino command line
        /// rather than the file.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Debug(string message, [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            RhinoApp.WriteLine("[DBG " + sourceFilePath + ":" + sourceLineNumber + "]: " + message);
        }

        /// <summary>
        /// Shared by every log call and created on the first write.
        /// </summary>
        private static StreamWriter s_writer;

        private static void WriteLine(string message)
        {
            try
            {
                // The first write creates the file and adds a header with the Rhino version and
                // the plugin build date.
                if (s_writer == null)
                {
                    var tempFilename = SetLoggerFilename();
                    s_writer = new StreamWriter(Path.Combine(Path.GetTempPath(), tempFilename), true);
                    s_writer.AutoFlush = true;

                    Version assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    DateTime lDateTime = new DateTime(2000, 1, 1);
                    // The build date is rebuilt from the assembly version: Build counts days from
                    // a fixed base, and MinorRevision times two counts seconds.
                    lDateTime = lDateTime.AddDays(assemblyVersion.Build);
                    DateTime buildDate = lDateTime.AddSeconds(assemblyVersion.MinorRevision * 2);

                    s_writer.WriteLine("Rhino version: " + RhinoApp.Version);
                    s_writer.WriteLine("Plugin build date: " + buildDate.ToString());
                   
                }
                // Each line is prefixed with the local long time.
                s_writer.WriteLine(DateTime.Now.ToLongTimeString() + ": " + message);
                s_writer.Flush();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Failed to write to log file: " + ex.Message + "\n" + ex.StackTrace);
                // Dropping the writer makes the next call try again with a new file, because the
                // name includes the current time.
                s_writer = null;
            }
        }

        // Helper function used to set the name of this log
        private static string SetLoggerFilename()
        {
            DateTime current = DateTime.Now;
            var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            // The name combines the major.minor version with the current date, time and
            // milliseconds.
            string outLogConcatenation = "jeverolog[v" + assemblyVersion.Major + "." + assemblyVersion.Minor + "]";

            outLogConcatenation += (current.ToShortDateString() + "_" + current.ToLongTimeString()
                                    + "_" + current.Millisecond + ".log");
            // Separators from the date and time are replaced, so a time such as 14:05:09 becomes
            // 14-05-09 and the result is a valid file name.
            outLogConcatenation = outLogConcatenation.Replace(':', '-');
            outLogConcatenation = outLogConcatenation.Replace('/', '-');

            return outLogConcatenation;
        }

        /// <summary>
        /// Closes this object. Must be called at the plugin destructor.
        /// </summary>
        public static void CloseStream()
        {
            // Safe to call when no writer is open. A later log call reopens a new file.
            if (s_writer != null)
            {
                s_writer.Close();
                s_writer.Dispose();
                s_writer = null;
            }

        }
        }
}
