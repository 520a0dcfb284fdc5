using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Proxy.Mono.Utility.PrxLog;

namespace BrideNor.Host
{
    /// <summary>
    /// Writes the log into rolling files in one folder, named by a LogNamePattern: each Init starts
    /// the next batch, and within a batch the next activity file begins when the current one would
    /// pass the maximum file size. At each roll the oldest files are deleted so that all files,
    /// the new one included, stay within the maximum total size. Entries go to the native logger
    /// while no file is open (before Init, while paused or stopped) or when writing fails.
    /// </summary>
    public class MobileLog : IPrxLog
    {
        private const string MODULE = "MobileLog";

        private readonly object ThisLock = new object();
        private LogNamePattern Pattern;
        private LogNamePattern SecondaryPattern;
        private string Dir;
        private int BufferSize;
        private long MaxFileSize;
        private long MaxTotalSize;
        private IPrxLog NativeLogger;
        private int Batch;
        private int Activity;
        private StreamWriter Writer;
        private long CurrentSize;

        public nint LoggerContext { get; set; }

        /// <summary>
        /// Starts the next batch in dir. secondaryPattern (may be null) names log files another
        /// process writes into the same folder, such as MobileConstants.EXTENSION_LOG_PATTERN: they
        /// are sized, archived and deleted with this log's own files. bufferSize is the bytes kept in
        /// memory before they are written to the file. Returns this log.
        /// </summary>
        public IPrxLog Init(LogNamePattern pattern, LogNamePattern secondaryPattern, string dir, int bufferSize, int maxFileSize, int maxTotalSize, IPrxLog nativeLogger)
        {
            lock (ThisLock)
            {
                Pattern = pattern;
                SecondaryPattern = secondaryPattern;
                Dir = dir;
                BufferSize = bufferSize;
                MaxFileSize = maxFileSize;
                MaxTotalSize = maxTotalSize;
                NativeLogger = nativeLogger;

                // The batch after the one of the newest file; numbers wrap past MaxBatchNumber, so
                // files left from an earlier use of the new number are removed first.
                FileInfo newest = Files(Pattern).OrderBy(f => f.LastWriteTimeUtc).LastOrDefault();
                Batch = newest == null ? 0 : (Pattern.ParseBatchNumber(newest.Name) + 1) % (Pattern.MaxBatchNumber + 1);
                foreach (string file in Directory.GetFiles(Dir, Pattern.GetBatchSearchPattern(Batch)))
                    File.Delete(file);

                Activity = 0;
                Open(FileMode.Create);
                Trim();
            }
            return this;
        }

        public void WriteError(string module, int threadId, string format, params object[] arguments)
        {
            if (!WriteFile("ERROR", module, threadId, format, arguments))
                NativeLogger?.WriteError(module, threadId, format, arguments);
        }

        public void WriteDebug(string module, int threadId, string format, params object[] arguments)
        {
            if (!WriteFile("DEBUG", module, threadId, format, arguments))
                NativeLogger?.WriteDebug(module, threadId, format, arguments);
        }

        public void WriteInfo(string module, int threadId, string format, params object[] arguments)
        {
            if (!WriteFile("INFO", module, threadId, format, arguments))
                NativeLogger?.WriteInfo(module, threadId, format, arguments);
        }

        public void WriteWarning(string module, int threadId, string format, params object[] arguments)
        {
            if (!WriteFile("WARNING", module, threadId, format, arguments))
                NativeLogger?.WriteWarning(module, threadId, format, arguments);
        }

        public void WriteException(string module, int threadId, Exception ex)
        {
            if (!WriteFile("ERROR", module, threadId, "Exception: {0}\n\n{1}", new object[] { ex.Message, ex.StackTrace }))
                NativeLogger?.WriteException(module, threadId, ex);
        }

        public void Flush()
        {
            lock (ThisLock)
            {
                Writer?.Flush();
            }
        }

        /// <summary>
        /// Flushes and closes the file; entries go to the native logger until Resume.
        /// </summary>
        public void Pause()
        {
            lock (ThisLock)
            {
                Close();
            }
        }

        /// <summary>
        /// Opens the current file again, after Pause or Stop, and appends to it.
        /// </summary>
        public void Resume()
        {
            lock (ThisLock)
            {
                if (Writer == null && Dir != null)
                    Open(FileMode.Append);
            }
        }

        /// <summary>
        /// Ends writing to the file as Pause does.
        /// </summary>
        public void Stop()
        {
            Pause();
        }

        public void OnLaunchTunnelFrameworkEvents(object sender, EventArgs e)
        {
            WriteInfo(MODULE, Environment.CurrentManagedThreadId, "Tunnel framework launched");
        }

        public void OnLaunchTunnelCoreEvents(object sender, EventArgs e)
        {
            WriteInfo(MODULE, Environment.CurrentManagedThreadId, "Tunnel core launched");
        }

        /// <summary>
        /// Deletes every log file and archive but the current file, which stays open and in place.
        /// </summary>
        public void DeleteLogFiles()
        {
            lock (ThisLock)
            {
                string current = Path.GetFullPath(Pattern.GetFullName(Dir, Batch, Activity));
                foreach (FileInfo file in LogFiles().Concat(Archives()).Where(f => f.FullName != current))
                    file.Delete();
            }
        }

        /// <summary>
        /// The bytes of all log files and archives.
        /// </summary>
        public long CalculateLogFilesSize()
        {
            lock (ThisLock)
            {
                Writer?.Flush();
                return LogFiles().Concat(Archives()).Sum(f => f.Length);
            }
        }

        /// <summary>
        /// Replaces any earlier archive with a zip of all log files, named by
        /// MobileConstants.ZIP_LOG_PATTERN in the log folder, and returns its path; null when no log
        /// file has content.
        /// </summary>
        public string CreateArchiveOfLogFilesForSharing()
        {
            lock (ThisLock)
            {
                Writer?.Flush();
                if (!LogFiles().Any(f => f.Length > 0))
                    return null;
                foreach (FileInfo file in Archives())
                    file.Delete();

                string zipPath = MobileConstants.ZIP_LOG_PATTERN.GetFullName(Dir, DateTime.Now);
                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (FileInfo file in LogFiles())
                    {
                        using (Stream input = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (Stream entry = zip.CreateEntry(file.Name).Open())
                        {
                            input.CopyTo(entry);
                        }
                    }
                }
                return zipPath;
            }
        }

        private bool WriteFile(string level, string module, int threadId, string format, object[] arguments)
        {
            string message = format;
            try
            {
                if (arguments != null && arguments.Length > 0)
                    message = string.Format(format, arguments);
            }
            catch (FormatException)
            {
            }

            string line = string.Format("{0} [{1}] {2} {3}: {4}{5}", DateTime.Now.ToString(MobileConstants.LOG_TIME_PATTERN), threadId, level, module, message, Environment.NewLine);
            int size = Encoding.UTF8.GetByteCount(line);

            lock (ThisLock)
            {
                if (Writer == null)
                    return false;

                try
                {
                    if (CurrentSize > 0 && CurrentSize + size > MaxFileSize)
                        Roll();

                    Writer.Write(line);
                    CurrentSize += size;
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }
        }

        private void Roll()
        {
            Close();
            Activity = (Activity + 1) % (Pattern.MaxActivityNumber + 1);
            Open(FileMode.Create);
            Trim();
        }

        /// <summary>
        /// Keeps the older files within what the total leaves beside a full current file.
        /// </summary>
        private void Trim()
        {
            string current = Pattern.GetFullName(Dir, Batch, Activity);
            List<FileInfo> older = Files(Pattern).Where(f => f.FullName != Path.GetFullPath(current))
                .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).ToList();
            long total = older.Sum(f => f.Length);
            foreach (FileInfo file in older)
            {
                if (total <= MaxTotalSize - MaxFileSize)
                    break;
                total -= file.Length;
                file.Delete();
            }
        }

        private void Open(FileMode mode)
        {
            FileStream stream = new FileStream(Pattern.GetFullName(Dir, Batch, Activity), mode, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, BufferSize);
            CurrentSize = stream.Length;
            Writer = new StreamWriter(stream, new UTF8Encoding(false));
        }

        private void Close()
        {
            Writer?.Dispose();
            Writer = null;
        }

        private IEnumerable<FileInfo> Files(LogNamePattern pattern)
        {
            return pattern == null ? Enumerable.Empty<FileInfo>() : new DirectoryInfo(Dir).GetFiles(pattern.GetSearchPattern());
        }

        private IEnumerable<FileInfo> LogFiles()
        {
            return Files(Pattern).Concat(Files(SecondaryPattern));
        }

        private IEnumerable<FileInfo> Archives()
        {
            return new DirectoryInfo(Dir).GetFiles(MobileConstants.ZIP_LOG_PATTERN.GetSearchPattern());
        }
    }
}
