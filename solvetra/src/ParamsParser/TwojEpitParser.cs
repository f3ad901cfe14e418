/*
 * Parses arguments for the socket-server, browser and epit projects, whose required count depends
 * on args[0]. For epit, the two TwojEpitInput records podatnik and malzonek are each filled from
 * six consecutive arguments. Unlike the other parsers, indexing starts at 0, so the project name
 * is stored in type. The result path is also assigned even when it is empty.
 */
using System;

namespace solvetra.ParamsParser
{

    public class TwojEpitInput
    {
        /// <summary>
        /// These are the candidate values for typAutoryzacji; a non-numeric argument leaves that
        /// field at 0, which matches none of them.
        /// </summary>
        public const int AUTORYZACJA_KWOTA = 1;
        public const int AUTORYZACJA_PZ = 2;
        public const int AUTORYZACJA_MOBYWATEL = 3;
        public const int AUTORYZACJA_POPRZ_ROK = 4;
        public const int AUTORYZACJA_HEALTHCHECK = 5;

        public int typAutoryzacji;
        public string NIPPESEL;
        public string dataUrodzenia;
        public string kwotaPoprzedniRok;
        public string kwotaAktualnyRok;
        public string kwotaNadplatyZaplaty;
    }


    public class TwojEpitParser : AbstractParser
    {
        public string type;
        public TwojEpitInput podatnik = new TwojEpitInput();
        public TwojEpitInput malzonek = new TwojEpitInput();
        public int port;
        protected int argumentsExpectedCount
        {
            get; private set;
        }

        public override void parse(string[] args)
        {
            // epit needs 14 arguments (name, result path, two groups of six). start_socket_server
            // and its _mock variant need 3, for the port. browser and epit_mock need 2. args[0]
            // must exist, which Parser.Start checks before calling.
            this.argumentsExpectedCount = args[0] == "epit" ? 14 : args[0].StartsWith("start_socket_server") ? 3 : 2;
            if (args.Length >= this.argumentsExpectedCount)
            {
                int currentArgIndex = 0;

                type = args[currentArgIndex++];
                // arg żeby nie musieć dodawać dwa razy
                LogWriter.ResultFilePath = args[currentArgIndex++];

                // browser and epit_mock match no case, so they carry only type and result path.
                switch (type)
                {
                    case "start_socket_server":
                    case "start_socket_server_mock":
                        // TryParse writes 0 to port when the text is not an integer, so "abc"
                        // gives port 0 rather than an exception.
                        Int32.TryParse(args[currentArgIndex++], out this.port);
                        new LogWriter("start_socket_server start_socket_server: " + this.port, false);
                        break;

                    case "epit":

                        // Indices 2 to 7 fill podatnik and indices 8 to 13 fill malzonek, in the
                        // same field order.
                        Int32.TryParse(args[currentArgIndex++], out this.podatnik.typAutoryzacji);
                        this.podatnik.NIPPESEL = args[currentArgIndex++];
                        this.podatnik.dataUrodzenia = args[currentArgIndex++];
                        this.podatnik.kwotaPoprzedniRok = args[currentArgIndex++];
                        this.podatnik.kwotaAktualnyRok = args[currentArgIndex++];
                        this.podatnik.kwotaNadplatyZaplaty = args[currentArgIndex++];

                        Int32.TryParse(args[currentArgIndex++], out this.malzonek.typAutoryzacji);
                        this.malzonek.NIPPESEL = args[currentArgIndex++];
                        this.malzonek.dataUrodzenia = args[currentArgIndex++];
                        this.malzonek.kwotaPoprzedniRok = args[currentArgIndex++];
                        this.malzonek.kwotaAktualnyRok = args[currentArgIndex++];
                        this.malzonek.kwotaNadplatyZaplaty = args[currentArgIndex++];

                        break;
                }
            }
            else
            {
                // The fields stay null or 0: port and both input records remain unparsed.
                new LogWriter("TwojEpit should run with parameters count: " + this.argumentsExpectedCount + ", parameters received: " + args.Length, false);
            }
        }
    }
    
}
