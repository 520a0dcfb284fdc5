using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BrideNor.Host;
using Proxy.Mono.Utility.PrxLog;
using Xunit;

namespace Tests
{
    public class MobileLogTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("mobilelog").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        private class NativeLog : SystemDiagnosticsLogger, IPrxLog
        {
            public List<string> Lines = new List<string>();
            void IPrxLog.WriteInfo(string module, int threadId, string format, params object[] arguments) => Lines.Add(string.Format(format, arguments));
        }

        private string[] LogFiles() => Directory.GetFiles(dir, MobileConstants.PRIMARY_LOG_PATTERN.GetSearchPattern());

        [Fact]
        public void RollsFilesWithinFileAndTotalSizes()
        {
            MobileLog log = new MobileLog();
            log.Init(MobileConstants.PRIMARY_LOG_PATTERN, null, dir, 64, 300, 1000, null);
            for (int i = 0; i < 100; i++)
                log.WriteInfo("Test", 1, "line {0}", i);
            log.Flush();

            string[] files = LogFiles();
            Assert.True(files.Length > 1);
            Assert.All(files, f => Assert.InRange(new FileInfo(f).Length, 1, 300));
            Assert.InRange(files.Sum(f => new FileInfo(f).Length), 1, 1000);
            Assert.Contains("line 99", File.ReadAllText(files.OrderBy(f => f).Last()));
            Assert.DoesNotContain(files, f => f.EndsWith("mhodlog-00.activity-0000.log"));
            log.Stop();

            // The next Init starts the next batch.
            new MobileLog().Init(MobileConstants.PRIMARY_LOG_PATTERN, null, dir, 64, 300, 1000, null).WriteInfo("Test", 1, "next");
            Assert.Contains(LogFiles(), f => Path.GetFileName(f) == "mhodlog-01.activity-0000.log");
        }

        [Fact]
        public void ArchivesSizesAndDeletesFiles()
        {
            File.WriteAllText(MobileConstants.EXTENSION_LOG_PATTERN.GetFullName(dir, 0, 0), "extension");
            MobileLog log = new MobileLog();
            log.Init(MobileConstants.PRIMARY_LOG_PATTERN, MobileConstants.EXTENSION_LOG_PATTERN, dir, 16384, 1048576, 41943040, null);
            log.WriteError("Test", 1, "shared {0}", "entry");

            string zipPath = log.CreateArchiveOfLogFilesForSharing();
            Assert.Equal(dir, Path.GetDirectoryName(zipPath));
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                Assert.Equal(new[] { "mhodextension_log-00.activity-0000.log", "mhodlog-00.activity-0000.log" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
                Assert.Contains("shared entry", new StreamReader(zip.GetEntry("mhodlog-00.activity-0000.log").Open()).ReadToEnd());
            }
            Assert.Equal(Directory.GetFiles(dir).Sum(f => new FileInfo(f).Length), log.CalculateLogFilesSize());

            // The current file stays open and in place; the extension's file and the archive go.
            log.DeleteLogFiles();
            log.WriteInfo("Test", 1, "after delete");
            log.Flush();
            Assert.Equal("mhodlog-00.activity-0000.log", Path.GetFileName(Assert.Single(Directory.GetFiles(dir))));
            Assert.Equal(new FileInfo(LogFiles().Single()).Length, log.CalculateLogFilesSize());
            Assert.Contains("shared entry", File.ReadAllText(LogFiles().Single()));
        }

        [Fact]
        public void NothingLoggedGivesNoArchive()
        {
            MobileLog log = new MobileLog();
            log.Init(MobileConstants.PRIMARY_LOG_PATTERN, MobileConstants.EXTENSION_LOG_PATTERN, dir, 16384, 1048576, 41943040, null);
            Assert.Null(log.CreateArchiveOfLogFilesForSharing());
            Assert.Empty(Directory.GetFiles(dir, MobileConstants.ZIP_LOG_PATTERN.GetSearchPattern()));
        }

        [Fact]
        public void PausedLogFallsBackToNativeLogger()
        {
            NativeLog native = new NativeLog();
            MobileLog log = new MobileLog();
            log.Init(MobileConstants.PRIMARY_LOG_PATTERN, null, dir, 16384, 1048576, 41943040, native);

            log.Pause();
            log.WriteInfo("Test", 1, "while {0}", "paused");
            log.Resume();
            log.WriteInfo("Test", 1, "resumed");
            log.Flush();

            Assert.Equal(new[] { "while paused" }, native.Lines);
            Assert.Contains("resumed", File.ReadAllText(LogFiles().Single()));
        }
    }
}
