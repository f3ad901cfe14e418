/*
 * Runs the EzusWebview flow unchanged, with e-Płatnik as its service name.
 */
using solvetra.ParamsParser;

namespace solvetra
{
    public class EPlatnikWebview : EzusWebview
    {
        public EPlatnikWebview(EZusParser ParamsParser) : base(ParamsParser)
        {
            serviceName = "e-Płatnik";
        }
    }
}
