/*
 * Reads the positional arguments for the pismo_ogolne projects. Indices 1 to 10 are required:
 * result path, login, password, department URI and name, signature kind and its other variant,
 * title, description and attachments folder. Indices 11 to 13 are the optional browser, browser
 * query parameters and log directory. Four values (password, department name, title, description)
 * arrive Base64-encoded and are decoded as UTF-8, which lets them carry spaces and non-ASCII
 * letters in one argument. An empty argument keeps the field's default, and fewer than 11
 * arguments only produce a log message.
 */
using System.Collections.Specialized;
using System.Web;

namespace solvetra.ParamsParser
{
    public class GeneralScriptureParser : AbstractParser
    {
        /// <summary>
        /// Eleven counts the project name at index 0 plus the ten required values.
        /// </summary>
        protected int argumentsExpectedCount { get; private set; } = 11;

        public string departmentUri { get; protected set; } = "";
        public string departmentName { get; protected set; } = "";
        public string signatureKind { get; protected set; } = "";
        public string signatureKindOther { get; protected set; } = "";
        public string signatureTitle { get; protected set; } = "";
        public string signatureDescription { get; protected set; } = "";
        public string attachmentsPath { get; protected set; } = "";

        override public void parse(string[] args)
        {
            if (args.Length >= this.argumentsExpectedCount)
            {
                // Unlike the file-based parsers, no file path is read here: index 2 is already the
                // login.
                int currentArgIndex = 1;
                if (args[currentArgIndex] != "")
                {
                    LogWriter.ResultFilePath = args[currentArgIndex];
                }
                currentArgIndex++;
                if (args[currentArgIndex] != "")
                {
                    this.epuapLogin = args[currentArgIndex];
                }
                currentArgIndex++;
                if (args[currentArgIndex] != "")
                {
                    this.epuapPass = fromBase64(args[currentArgIndex]);
                }
                currentArgIndex++;
                if (args[currentArgIndex] != "")
                {
                    this.departmentUri = args[currentArgIndex];
                }
                currentArgIndex++;
                if (args[currentArgIndex] != "")
                {
                    // If this Base64 text is malformed, fromBase64 throws and the rest of the
                    // parse is aborted, leaving every later field at its default.
                    this.departmentName = fromBase64(args[currentArgIndex]);
                }
                currentArgIndex++;
                if (args[currentArgIndex] != "")
                {
                    this.signatureKind = args[currentArgIndex];
                }
                currentArgIndex++;
                if (args[currentArgIndex] != "")
                {
                    // Stored as given, without decoding, unlike the neighbouring text fields.
                    this.signatureKindOther = args[currentArgIndex];
                }
                currentArgIndex++;
                if (args[currentArgIndex] != "")
                {
                    this.signatureTitle = fromBase64(args[currentArgIndex]);
                }
                currentArgIndex++;
                if (args[currentArgIndex] != "")
                {
                    this.signatureDescription = fromBase64(args[currentArgIndex]);
                }
                currentArgIndex++;
                if (args[currentArgIndex] != "")
                {
                    this.attachmentsPath = args[currentArgIndex];
                }
                currentArgIndex++;
                // Optional tail: 12 arguments add the browser at index 11, 13 add browser
                // parameters at index 12, and 14 add the log directory at index 13.
                if (args.Length >= 12)
                {
                    if (args[currentArgIndex] != "")
                    {
                        this.browser = args[currentArgIndex];
                    }
                    currentArgIndex++;
                }

                if (args.Length >= 13)
                {
                    if (args[currentArgIndex] != "")
                    {
                        // Entries without '=' yield a null key, which is filtered below; duplicate
                        // keys are already merged by ParseQueryString.
                        NameValueCollection queryString = HttpUtility.ParseQueryString(args[currentArgIndex]);
                        foreach (string key in queryString.AllKeys)
                        {
                            if (key != null)
                                browserParams.Add(key, queryString[key]);
                        }
                    }
                    currentArgIndex++;
                }

                if (args.Length >= 14)
                {
                    if (args[currentArgIndex] != "")
                    {
                        logDirectory = args[currentArgIndex];
                    }
                    currentArgIndex++;
                }

            }
            else
            {
                // A short list is reported but not thrown, so Parser.Start still builds the
                // project from default values.
                new LogWriter("GeneralScripture should run with parameters count: " + this.argumentsExpectedCount + ", parameters received: " + args.Length, false);
            }
        }
    }
}
