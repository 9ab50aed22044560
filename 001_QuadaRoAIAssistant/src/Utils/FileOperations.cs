/*
 * Static logging helpers that append timestamped lines to a single log file in LogsFolder,
 * filtered by LoggingLevel, plus conversion of a NUL-terminated character buffer to a string.
 * LogsFolder must be set before Log can write anything.
 */
using System;
using System.IO;

namespace QuadaRo.AIAssistant.Utils
{
    internal static class FileOperations 
    {
        public static class Constants
        {
            public const string LogFileName = "TSAIAssist.log";
        }

        public static string? LogsFolder { get; set; }
        public static LogLevel LoggingLevel { get; set; }

        /// <summary>
        /// Builds a name from the day, full month name, year and 24-hour time joined by
        /// underscores, ending in .log.
        /// </summary>
        public static string GetLogDateTimePart()
        {
            var now = DateTime.Now;
            var s = now.Date.Day
                + "_"
                + now.Date.ToString("MMMM")
                + "_"
                + now.Date.Year.ToString()
                + "_"
                + now.ToString("HH.mm.ss")
                + ".log";

            return s;
        }

        public static void Log(LogLevel level, string sErrorMsg)
        {
            // Errors are always written; other levels are written only when LoggingLevel is All or
            // equals that level. Any failure, including a null LogsFolder, is swallowed, so a call
            // to Log never throws.
            try
            {
                //Undocumented log settings - assume all errors but print only if the user has enabled the setting.
                if (LoggingLevel is LogLevel.All || LoggingLevel == level || level == LogLevel.Error)
                {
                    var filePath = Path.Combine(LogsFolder!, Constants.LogFileName);
                    using (var oStreamWriter = new StreamWriter(filePath, append: true))
                    {
                        oStreamWriter.WriteLine($"{DateTime.Now}:Level:[{level}]==>{sErrorMsg}");
                        oStreamWriter.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads up to the first NUL, so a buffer holding '1','0','\0' yields "10"; with no NUL,
        /// the whole buffer is used.
        /// </summary>
        public static string StringFromCharBuffer(char[]buff)
        {
            int len = 0;
            while (len < buff.Length && buff[len] != 0)
            {
                len++;
            }
            return new string(buff, 0, len);
        }
    }
}
