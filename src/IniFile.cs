/*
 * Reads and writes Windows INI files through the kernel32 profile functions. The path defaults to
 * the assembly name plus ".ini", resolved against the current directory at construction, and a
 * null section means the assembly name.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;

namespace RfidStation
{
    //Класс работы с Ini-файлами
    public class IniFile
    {
        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key, string value, string filePath);
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string @default, StringBuilder retVal, int size, string filePath);
        private readonly string _path;
        private const int MaxValueLength = 2048;
        private readonly string _exe = Assembly.GetExecutingAssembly().GetName().Name;
        public IniFile(string iniPath = null)
        {
            _path = new FileInfo(iniPath ?? _exe + ".ini").FullName;
        }
        /// <summary>
        /// Values longer than 2047 characters are cut off by the 2048-character buffer, and an
        /// empty value can't be told apart from a missing key: both return def.
        /// </summary>
        public string Read(string key, string section, string def = "")
        {
            var retVal = new StringBuilder(MaxValueLength);
            GetPrivateProfileString(section ?? _exe, key, "", retVal, MaxValueLength, _path);
            return ((retVal.ToString() != "") ? retVal.ToString() : def);

        }
        public void Write(string key, string value, string section = null)
        {
            WritePrivateProfileString(section ?? _exe, key, value, _path);
        }
        /// <summary>
        /// A null value removes the key; DeleteSection likewise passes a null key, which removes
        /// the whole section.
        /// </summary>
        public void DeleteKey(string key, string section = null)
        {
            Write(key, null, section ?? _exe);
        }
        public void DeleteSection(string section = null)
        {
            Write(null, null, section ?? _exe);
        }
        /// <summary>
        /// A key that exists with an empty value reports false.
        /// </summary>
        public bool KeyExists(string key, string section = null)
        {
            return Read(key, section, "").Length > 0;
        }
    }
}
