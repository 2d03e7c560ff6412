/*
 * Appends timestamped entries to debug.txt and error.txt in an Esign_log folder under the user's
 * temp path. Infor writes only while Common.IsLog is true; Error writes always. Both record the
 * calling method and thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace com.evtaro.einvoice.core.Utilities
{
    public static class Logger
    {
        private const string Path = "debug.txt";
        private const string ErrorFile = "error.txt";

        /// <summary>
        /// Set by Infor or Error just before WriteContent reads them to build the header line.
        /// </summary>
        private static MethodBase _caller;
        private static int _thread;

        public static void Infor(string inf)
        {
            if (!Common.IsLog) return;
            // Frame 1 is the method that called Infor, not Infor itself.
            _caller = new StackTrace().GetFrame(1).GetMethod();
            _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            WriteContent(Path, null, inf);
        }

        public static void Error(Exception ex)
        {
            _caller = new StackTrace().GetFrame(1).GetMethod();
            _thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
            WriteContent(ErrorFile, ex);
        }

        private static void WriteContent(string filePath, Exception ex = null, string inf = null)
        {
            // The folder is created on first write if it does not exist.
            var logFolder = System.IO.Path.GetTempPath() + "Esign_log\\";
            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }
            filePath = logFolder + filePath;
            var s = $"****** {DateTime.Now} ****** [{_thread}] [INFO] Method: {_caller} | Class: {_caller.DeclaringType}"
                    + Environment.NewLine + (inf ?? (ex?.Message + Environment.NewLine + ex?.StackTrace)) +
                    Environment.NewLine;
            if (!File.Exists(filePath))
                File.WriteAllText(filePath, s);
            else
                File.AppendAllText(filePath, s);
        }
    }
}
