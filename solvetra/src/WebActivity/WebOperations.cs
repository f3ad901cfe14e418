/*
 * Groups a file write-access probe with static status flags that other threads can read and set.
 * The two flags are volatile, so a change made on one thread is seen by reads on another.
 */
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using Newtonsoft.Json.Linq;

namespace solvetra.WebActivity
{
    public class WebOperations
    {
        public static bool HasWritePermissionOnFile(string path)
        {
            // https://stackoverflow.com/questions/1410127/c-sharp-test-if-user-has-write-access-to-a-folder
            try
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
                // A missing file counts as writable; the containing folder is not checked.
                if (!fileInfo.Exists)
                    return true;

                // Opening with FileShare.None also fails when another process has the file open,
                // which returns false like a permission error. Other exception types, such as
                // those for an invalid path, are not caught.
                using (System.IO.FileStream fileStream = fileInfo.Open(System.IO.FileMode.Open, System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    fileStream.Close();
                }

            }
            catch (System.IO.IOException)
            {
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                return false;
            }
            return true;
        }

        private static Point initialBrowserPosition = new Point(0, 0);
        private static Size initialBrowserSize = new Size(0, 0);
        private static volatile bool _checkBrowserThreadStatus = true;
        private static volatile bool _checkInactivityThreadStatus = false;

        public static bool checkBrowserThreadStatus
        {
            get => _checkBrowserThreadStatus;
            set => _checkBrowserThreadStatus = value;
        }

        public static bool checkInactivityThreadStatus
        {
            get => _checkInactivityThreadStatus;
            set => _checkInactivityThreadStatus = value;
        }
    }
}
