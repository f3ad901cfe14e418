/*
 * Reads the positional arguments for the e-ZUS and e-Płatnik projects into the shared settings,
 * plus a file path and an attachments folder. Indices 1 to 4 are required and 5 to 8 are optional,
 * read in order by a running index. An empty string at any position keeps that field's default.
 * Too few arguments leave every field at its default and only produce a log message, so the caller
 * gets no exception.
 */
using System.Collections.Specialized;
using System.Web;

namespace solvetra.ParamsParser
{
    public class EZusParser : AbstractParser
    {
        /// <summary>
        /// This count includes args[0], the project name, so five means indices 0 to 4 must be
        /// present.
        /// </summary>
        protected int argumentsExpectedCount
        {
            get; private set;
        } = 5;

        public string filePath { get; protected set; } = "";
        public string attachmentsPath { get; protected set; } = "";

        
        override public void parse(string[] args)
        {
            if (args.Length >= this.argumentsExpectedCount)
            {
                // Index 0 holds the project name that Parser.Start already dispatched on, so
                // reading starts at 1.
                int currentArgIndex = 1;
                 if (args[currentArgIndex] != "")
                 {
                       // This sets a static on LogWriter, so the result path applies program-wide,
                       // not just to this parser.
                       LogWriter.ResultFilePath = args[currentArgIndex];
                 }
                currentArgIndex++;
                 if (args[currentArgIndex] != "")
                 {
                       this.filePath = args[currentArgIndex];
                 }
                 currentArgIndex++;
                
                 if (args[currentArgIndex] != "")
                 {
                       this.epuapLogin = args[currentArgIndex]; 
                 }
                 currentArgIndex++;
                 if (args[currentArgIndex] != "")
                 {
                       // The password arrives Base64-encoded and is decoded as UTF-8.
                       this.epuapPass = fromBase64(args[currentArgIndex]);
                 }
                 currentArgIndex++;
                 // Each optional block advances the index only when its argument exists. For
                 // example, with 7 arguments index 5 is the attachments path and index 6 the
                 // browser, while browser parameters and log directory keep their defaults.
                 if (args.Length >= 6)
                 {
                     if (args[currentArgIndex] != "")
                     {
                         this.attachmentsPath = args[currentArgIndex];
                     }
                     currentArgIndex++;
                 }
                 if (args.Length >= 7)
                 {
                     if (args[currentArgIndex] != "")
                     {
                         this.browser = args[currentArgIndex];
                     }
                     currentArgIndex++;
                 }
                 if (args.Length >= 8)
                 {
                     if (args[currentArgIndex] != "")
                     {
                         // Splits a query string such as "a=1&b=2" into keys a and b. Repeated
                         // keys come back merged, so Add sees each key once per call. A segment
                         // without '=' gets a null key and is skipped below.
                         NameValueCollection queryString = HttpUtility.ParseQueryString(args[currentArgIndex]);
                         foreach (string key in queryString.AllKeys)
                         {
                             if (key != null)
                                 browserParams.Add(key, queryString[key]);
                         }
                     }
                     currentArgIndex++;
                 }
                 if (args.Length >= 9)
                 {
                     if (args[currentArgIndex] != "")
                     {
                       logDirectory = args[currentArgIndex];
                     }
                     currentArgIndex++;
                 }
            } else
            {
                // Fields stay at their defaults, and the caller still constructs the project with
                // this parser.
                new LogWriter("EZus should run with parameters count: " + this.argumentsExpectedCount + ", parameters received: " + args.Length, false);
            }
        } 
    }

}
