/*
 * A WebBrowser with one process-wide stopOnError flag, true by default.
 */
using System.Windows.Forms;

namespace telviRio
{
    public class WebBrowserExtended : WebBrowser
    {
        public static bool stopOnError = true;
    }
}
