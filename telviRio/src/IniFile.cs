/*
 * Reads and writes INI values in the file named by path through the Windows profile-string
 * functions in kernel32. Each call passes the path again, so no handle or state is kept between
 * calls.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace telviRio
{
    public class IniFile
    {
        public string path;

        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// IniFile Constructor.
        /// </summary>
        /// <param name="INIPath"></param>
        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// Write Data to the INI File
        /// </summary>
        /// <PARAM name="Section"></PARAM>
        /// Name
        /// <PARAM name="Key"></PARAM>
        ///  key
        /// <PARAM name="Value"></PARAM>
        /// value
        public void IniWriteValue(string Section, string Key, string Value)
        {
            // Windows creates the file and section when needed, and a null Value deletes the key.
            // The returned status is ignored, so a failed write raises no error.
            WritePrivateProfileString(Section, Key, Value, this.path);
        }

        /// <summary>
        /// Read Data Value From the Ini File
        /// </summary>
        /// <PARAM name="Section"></PARAM>
        /// Name
        /// <PARAM name="Key"></PARAM>
        /// key
        /// <returns></returns>
        public string IniReadValue(string Section, string Key)
        {
            // Values longer than the 255-character buffer come back truncated. A missing key,
            // section or file yields the empty default.
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, this.path);
            return temp.ToString();
        }
    }
}
