using System.IO;
using System.Linq;

namespace BrideNor.Host
{
    /// <summary>
    /// This class helps with generating the log names.
    /// </summary>
    public class LogNamePattern
    {
        /// <summary>
        /// Creates a LogNamePattern
        /// </summary>
        /// <param name="pattern">The file name pattern</param>
        /// <param name="batchPos">The position of the batch number in the filename</param>
        /// <param name="batchLen">The length of the batch number in the filename</param>
        /// <param name="maxBatchNumber">The maximum number the batch counter can reach</param>
        /// <param name="maxActivityNumber">The maximum number the activity counter can reach</param>
        public LogNamePattern(string pattern, int batchPos, int batchLen, int maxBatchNumber, int maxActivityNumber) {
            // Pattern takes two format slots: {0} for the batch and {1} for the activity, both
            // filled as zero-padded text.
            Pattern = pattern;
            // BatchPos and BatchLen must match where {0} lands after formatting; with
            // "mhodlog-{0}..." the batch starts at index 8 and is 2 characters long.
            BatchPos = batchPos;
            BatchLen = batchLen;
            // The maximums are only stored here and exposed to callers; GetName does not check or
            // wrap the numbers.
            MaxBatchNumber = maxBatchNumber;
            MaxActivityNumber = maxActivityNumber;
        }

        /// <summary>
        /// Generates a name using the pattern
        /// </summary>
        /// <param name="batch">The batch number</param>
        /// <param name="activity">The activity number</param>
        /// <returns>The generated file name</returns>
        public string GetName(int batch, int activity) {
            // Batch is padded to two digits and activity to four, so GetName(3, 17) on the primary
            // pattern gives "mhodlog-03.activity-0017.log". Values past 99 or 9999 get wider and
            // shift the text after them.
            return string.Format(Pattern, string.Format("{0:D2}", batch), string.Format("{0:D4}", activity));
        }
        /// <summary>
        /// Joins the directory name with the generated log name
        /// </summary>
        /// <param name="dir">Directory name</param>
        /// <param name="batch">The batch number</param>
        /// <param name="activity">The activity number</param>
        /// <returns>The full path</returns>
        public string GetFullName(string dir, int batch, int activity) {
            // Path.Combine returns the generated name alone when dir is empty.
            return Path.Combine(dir, GetName(batch, activity));
        }

        /// <summary>
        /// Parses the file name and returns the batch number extracted from it
        /// </summary>
        /// <param name="fileName">The file name</param>
        /// <returns>The batch number</returns>
        public int ParseBatchNumber(string fileName) {
            // Throws ArgumentOutOfRangeException when the name is shorter than BatchPos +
            // BatchLen, and FormatException when that slice is not digits. It relies on the batch
            // keeping exactly BatchLen digits, so a three-digit batch would be cut.
            return int.Parse(fileName.Substring(BatchPos, BatchLen));
        }

        /// <summary>
        /// Returns a file name with wildcards instead of
        /// the actual numbers as needed when searching for log files
        /// </summary>
        /// <returns>The pattern used to search for log files</returns>
        public string GetSearchPattern() {
            // Both numbers become "*", so the result matches every batch and activity, for example
            // "mhodlog-*.activity-*.log".
            return string.Format(Pattern, "*", "*");
        }

        /// <summary>
        /// Returns a batch search pattern using the provided batch number
        /// </summary>
        /// <param name="batch">The batch number</param>
        /// <returns>A pattern to search for files with the provided batch number</returns>
        public string GetBatchSearchPattern(int batch) {
            // Keeps the two-digit batch and wildcards only the activity, so it finds all activity
            // files of one batch.
            return string.Format(Pattern, string.Format("{0:D2}", batch), "*");
        }

        /// <summary>
        /// The file name pattern
        /// </summary>
        private string Pattern { get; set; }

        /// <summary>
        /// The position fo the batch number in the file name
        /// </summary>
        private int BatchPos {get; set; }

        /// <summary>
        /// The length of the batch number
        /// </summary>
        private int BatchLen { get; set; }

        /// <summary>
        /// The maximum number the batch counter can reach
        /// </summary>
        public int MaxBatchNumber { get; private set; }

        /// <summary>
        /// The maximum number the activity counter can reach
        /// </summary>
        public int MaxActivityNumber { get; private set; }
    }
}
