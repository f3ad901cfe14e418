/*
 * Appends timestamped lines to a log file in the temp folder and writes the run's result to the
 * file named in ResultFilePath. A failed log append is ignored. ResultFile with error set also
 * logs the error, prints it to standard error and ends the process with the given code.
 */
using System;
using System.IO;
using System.Text;

namespace solvetra
{
    public class LogWriter
    {
        /// <summary>
        /// Empty means no result file is written.
        /// </summary>
        public static string ResultFilePath { get; set; } = "";
        public static string LogFilePath { get; set; } = Path.Combine(Path.GetTempPath(), "solveTra.log");

        /// <summary>
        /// Constructing an instance writes the message at once, so callers use new LogWriter(...)
        /// as a one-line log call.
        /// </summary>
        public LogWriter(string logMessage, bool console)
        {
            if (console)
                Console.WriteLine(logMessage);
            LogWrite(logMessage);
        }

        public void LogWrite(string logMessage)
        {
            try
            {
                File.AppendAllText(LogFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + logMessage + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }

        public static void ResultFile(string text, bool error = false, int code = 0)
        {
            try
            {
                if (ResultFilePath != "")
                    File.WriteAllText(ResultFilePath, text, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                new LogWriter("Nie udało się zapisać pliku wyniku " + ResultFilePath + ": " + e.Message, true);
            }

            if (error)
            {
                new LogWriter("ERROR " + code + ": " + text, false);
                Console.Error.WriteLine(text);
                Environment.Exit(code);
            }
        }
    }

    public static class SystemVersion
    {
        public static void Show()
        {
            new LogWriter("System: " + Environment.OSVersion + ", .NET " + Environment.Version + (Environment.Is64BitProcess ? ", 64-bit" : ", 32-bit"), false);
        }
    }
}
