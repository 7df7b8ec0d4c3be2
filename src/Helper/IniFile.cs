using System;
using System.IO;

namespace Helper
{
    /// <summary>
    /// Reads values from an ini file, parsed in managed code.
    /// </summary>
    class IniFile
    {
        string iniFilePath;

        /// <param name="iniFilePath">The ini file, relative to the current folder.</param>
        public IniFile(string iniFilePath)
        {
            this.iniFilePath = Path.GetFullPath(iniFilePath);
        }

        /// <summary>
        /// Reads the value of key=value inside [section]. Names are compared ignoring case and
        /// blanks around them, and lines starting with ';' are comments.
        /// </summary>
        /// <returns>The value, or an empty string when the file, the section or the key is
        /// absent.</returns>
        public string Read(string key, string section)
        {
            if (!File.Exists(iniFilePath))
                return "";

            string currentSection = null;
            foreach (var rawLine in File.ReadAllLines(iniFilePath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith(";"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                var equals = line.IndexOf('=');
                if (equals > 0
                    && string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(equals + 1).Trim();
            }
            return "";
        }
    }
}
