/*
 * Holds the settings shared by the command-line parsers (login, password, browser choice, browser
 * query parameters and log directory) with defaults that each subclass's parse overwrites.
 */
using System;
using System.Collections.Generic;

namespace solvetra.ParamsParser
{

    public abstract class AbstractParser : IParser
    {
        public string epuapLogin { get; set; } = "";
        public string epuapPass { get; set; } = "";
        public string browser { get; set; } = "default";
        public Dictionary<string, string> browserParams { get; set; } = new Dictionary<string, string>();
        public string logDirectory { get; set; } = "default";

        public abstract void parse(string[] args);

        /// <summary>
        /// Decodes Base64 text as UTF-8; malformed input makes Convert.FromBase64String throw
        /// FormatException, which is not caught here.
        /// </summary>
        public static string fromBase64(string encodedString)
        {
            byte[] decodedBytes = Convert.FromBase64String(encodedString);
            if (decodedBytes != null)
            {
                return System.Text.Encoding.UTF8.GetString(decodedBytes);
            } else {
                return "";
            }
        }
    }
}
