/*
 * Internal contract that lists IBrowser entries, gives a default-browser string, and looks up a
 * path by browser type string.
 */
using System.Collections.Generic;
using solvetra.BrowserDetect.Browsers;

namespace solvetra.BrowserDetect.SystemDetectors
{
    internal interface IBrowserDetect
    {
        List<IBrowser> detect();
        string getDefaultBrowser();
        string getInstalledPath(string browserType);
    }
}
