/*
 * Contract for a browser entry that reports a version and two strings.
 */
using System;

namespace solvetra.BrowserDetect.Browsers
{
    public interface IBrowser
    {
        Version version();
        string type();
        string driver();
    }
}
