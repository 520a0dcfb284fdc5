using System;
using System.IO;

namespace BrideNor.Host
{
    /// <summary>
    /// This class helps with generating the archived log names.
    /// </summary>
    public class LogZipPattern
    {
        /// <summary>
        /// The time format used when adding a time stamp to file names
        /// </summary>
        private const string DATE_TIME_FORMAT = "MM-dd-yy-H-mm";

        /// <summary>
        /// Keeps the file name pattern
        /// </summary>
        public LogZipPattern(string pattern)
        {
            Pattern = pattern;
        }

        /// <summary>
        /// Generates a file name by adding a time stamp to the pattern
        /// </summary>
        /// <param name="dateTime">Used for generating the time stamp</param>
        public string GetName(DateTime dateTime) {
            // The stamp uses the current culture with minutes as the finest unit, so two archives
            // made in the same minute get the same name. For 5 Mar 2024 14:07 the name is
            // "mobile_host_logs_03-05-24-14-07.zip".
            return string.Format(Pattern, dateTime.ToString(DATE_TIME_FORMAT));
        }
        /// <summary>
        /// Joins the Directory with the generated file name
        /// </summary>
        /// <param name="dir">Directory name</param>
        /// <param name="dateTime">Used for generating the time stamp</param>
        /// <returns>The full path</returns>
        public string GetFullName(string dir, DateTime dateTime)
        {
            return Path.Combine(dir, GetName(dateTime));
        }

        /// <summary>
        /// Removes the time stamp from the file name pattern
        /// so that it can be used as a search pattern
        /// </summary>
        /// <returns>A search pattern</returns>
        public string GetSearchPattern() {
            // Replaces the stamp with "*" so one search finds archives from any time.
            return string.Format(Pattern, "*");
        }

        /// <summary>
        /// File name pattern without the timestamp
        /// </summary>
        private string Pattern { get; set; }
    }
}
