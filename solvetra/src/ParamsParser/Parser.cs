/*
 * Turns the command line into a runnable project: args[0] names the project, the matching parser
 * reads the remaining arguments, and that parser is handed to the project's constructor. The raw
 * arguments are stored in a static on MessageBox before anything else happens. An empty list
 * yields null and an unknown name throws. pismo_ogolne parses its arguments but returns null after
 * writing a result message.
 */
using System;
using telviRio;

namespace solvetra.ParamsParser
{
    public class Parser
    {
        public static IProject Start(string[] args)
        {
            // Stored first, so it is set even when dispatch later throws.
            solvetra.WebActivity.MessageBox.currentAppParams = args;
            IProject app = null;
            if (args.Length != 0)
            {
                new LogWriter("Running: " + args[0], false);
                switch (args[0])
                {
                    case "install_webview2":
                        new InstallWebView2Parser().parse(args);
                        app = new InstallWebView2();
                        break;

                    // All five names share TwojEpitParser, which itself branches on args[0] to
                    // decide how many arguments it requires.
                    case "start_socket_server":
                    case "browser":
                    case "epit":
                    case "start_socket_server_mock":
                    case "epit_mock":
                        TwojEpitParser twojEpitParser = new TwojEpitParser();
                        twojEpitParser.parse(args);
                        app = new TwojEpit(twojEpitParser);
                        break;

                    case "pz_sign":
                        FileSignParser parserPZSign = new FileSignParser();
                        parserPZSign.parse(args);
                        app = new FileSignWebview(parserPZSign);
                        break;

                    case "pismo_ogolne":
                        GeneralScriptureParser parserPZ = new GeneralScriptureParser();
                        parserPZ.parse(args);
                        // Writes a fixed message to the result file with code 101. app stays null,
                        // so callers must handle a null project on this path too.
                        LogWriter.ResultFile("Prosimy zainstalować najnowszą wersję fillup", true, 101);
                        break;

                    case "pismo_ogolne_new": 
                        GeneralScriptureParser parserPZNew = new GeneralScriptureParser();
                        parserPZNew.parse(args);
                        app = new GeneralScripture2(parserPZNew);
                        break;

                    case "e-ZUS":
                        EZusParser parserZus = new EZusParser();
                        parserZus.parse(args);
                        app = new EzusWebview(parserZus);
                        break;

                    // Both spellings select the same project, and it reuses EZusParser's argument
                    // layout.
                    case "e-Płatnik":
                    case "e-Platnik":
                        EZusParser parserPlatnik = new EZusParser();
                        parserPlatnik.parse(args);
                        app = new EPlatnikWebview(parserPlatnik);
                        break;

                    default:
                        new LogWriter("ERROR: cannot find requested project", false);
                        // The error is logged and then thrown, so an unrecognized name stops
                        // startup instead of returning null.
                        throw new Exception("ERROR: cannot find requested project");
                }
            }
            else
            {
                new LogWriter("ERROR: No params provided", false);
            }
            // Null when no arguments were given or for pismo_ogolne; otherwise the constructed
            // project.
            return app;
        }

        
    }
}
