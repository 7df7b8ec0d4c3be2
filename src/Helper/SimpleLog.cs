using System;
using System.IO;

namespace Helper
{
    /// <summary>
    /// Appends lines to one log file. The header line heads the file and is written when the
    /// file is made.
    /// </summary>
    class SimpleLog
    {
        string logFilePath;

        public SimpleLog(string logFilePath, string header)
        {
            this.logFilePath = logFilePath;
            if (!File.Exists(logFilePath))
                WriteLine(header);
        }

        /// <summary>
        /// Appends the text as one line.
        /// </summary>
        public void WriteLine(string text)
        {
            File.AppendAllText(logFilePath, text + Environment.NewLine);
        }
    }
}
