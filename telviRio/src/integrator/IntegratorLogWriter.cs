/*
 * Logs of the integrator, in Documents\k24_calvitro_logs of the user's profile: the wizard
 * (IntegratorLogWriter) writes integrator_<date>.log, the import and export sequences
 * (ImpExpLogWriter) write <erpName>_import_eksport_<date>.log. A message that can't be written is
 * dropped, so logging never stops the integration.
 */
using System;
using System.IO;
using System.Text;

namespace telviRio.integrator
{
    public static class IntegratorLogWriter
    {
        public static string LogDir
        {
            get
            {
                return Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? "", "Documents", "k24_calvitro_logs");
            }
        }

        public static void LogWrite(string logMessage)
        {
            Append("integrator", logMessage);
        }

        internal static void Append(string fileNamePart, string logMessage)
        {
            try
            {
                Directory.CreateDirectory(LogDir);
                File.AppendAllText(Path.Combine(LogDir, fileNamePart + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + logMessage + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }
    }

    public static class ImpExpLogWriter
    {
        /// <summary>
        /// Set by the import and export sequences to the controller's ERP name, e.g. "wapro".
        /// </summary>
        public static string erpName { get; set; }

        public static void LogWrite(string logMessage)
        {
            IntegratorLogWriter.Append((erpName ?? "k24") + "_import_eksport", logMessage);
        }
    }
}
