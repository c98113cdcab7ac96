/*
 * Reads and writes values in a Windows INI file through the kernel32 profile-string functions,
 * with the file path fixed at construction. The indexer reads and writes, while GetValue reads
 * with a caller-chosen default.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace EcoChange
{
    class IniFile
    {
        private string filePath;

        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString")]
        static extern int GetPrivateProfileString(string lpApplicationName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        [DllImport("kernel32.dll", EntryPoint = "WritePrivateProfileString")]
        static extern int WritePrivateProfileString(string lpApplicationName, string lpKeyName, string lpString, string lpFileName);

        public IniFile(string filePath)
        {
            this.filePath = filePath;
        }

        public string this[string section, string key]
        {
            get
            {
                // nSize caps what kernel32 copies, so longer values come back cut to 255
                // characters; a missing key yields the empty default.
                var temp = new StringBuilder(256);
                GetPrivateProfileString(section, key, string.Empty, temp, temp.Capacity, filePath);
                return temp.ToString();
            }
            set
            {
                // Creates the section or key if absent; the return value is not checked.
                WritePrivateProfileString(section, key, value, filePath);
            }
        }
        public string GetValue(string section, string key, string defaultvalue)
        {
            var temp = new StringBuilder(256);
            GetPrivateProfileString(section, key, defaultvalue, temp, temp.Capacity, filePath);
            return temp.ToString();
        }
    }
}
