/*
 * Copies the parsed taxpayer and spouse data, the port and the mode into the TwojEpit form's
 * fields. On Start it picks what to run from the type string.
 */
using solvetra;
using solvetra.ParamsParser;

namespace telviRio
{
    public partial class TwojEpit : IProject
    {
        private string type;

        public TwojEpit(TwojEpitParser parser)
        {
            type = parser.type;
            NIPPESEL = parser.podatnik.NIPPESEL;
            dataUrodzenia = parser.podatnik.dataUrodzenia;
            kwotaPoprzedniRok = parser.podatnik.kwotaPoprzedniRok;
            kwotaAktualnyRok = parser.podatnik.kwotaAktualnyRok;
            kwotaNadplatyZaplaty = parser.podatnik.kwotaNadplatyZaplaty;
            NIPPESELM = parser.malzonek.NIPPESEL;
            dataUrodzeniaM = parser.malzonek.dataUrodzenia;
            kwotaPoprzedniRokM = parser.malzonek.kwotaPoprzedniRok;
            kwotaAktualnyRokM = parser.malzonek.kwotaAktualnyRok;
            kwotaNadplatyZaplatyM = parser.malzonek.kwotaNadplatyZaplaty;
            port = parser.port;
            // The authorisation type is taken only in epit mode; other modes leave it as it was.
            if (type == "epit")
                typAutoryzacji = parser.podatnik.typAutoryzacji;
            browserInfo = type == "browser";
        }

        void IProject.Start()
        {
            isEnd = true;
            // In epit_mock mode the mock data is read first and then Init still runs, since that
            // mode does not start with start_socket_server.
            if (type == "epit_mock")
                readMock();
            if (type.StartsWith("start_socket_server"))
                StartServer(port);
            else
                Init();
        }
    }
}
