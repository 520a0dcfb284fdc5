using System;
using System.Collections.Generic;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxConfig;
using Proxy.Mono.Utility.PrxLog;
using Xunit;
using Record = Proxy.Mono.Utility.PrxCom.Record;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class UtilityTests
    {
        [Fact]
        public void RecordRoundTripsEveryFieldType()
        {
            var inner = new Record();
            inner.AddField(1, "inner");
            var r = new Record();
            r.AddField(1, "text");
            r.AddField(2, 42u);
            r.AddField(3, -7);
            r.AddField(4, true);
            r.AddField(5, 0x0102030405060708UL);
            r.AddField(6, new byte[] { 9, 8, 7 });
            r.AddField(7, inner);
            r.SetField(2, 43u);
            r.DeleteField(3);

            var back = new Record(r.Data);
            Assert.Equal(6u, back.GetNumFields());
            Assert.True(back.GetField(1, out string s) && s == "text");
            Assert.True(back.GetField(2, out uint u) && u == 43u);
            Assert.False(back.IsFieldPresent(3));
            Assert.True(back.GetField(4, out bool b) && b);
            Assert.True(back.GetField(5, out ulong l) && l == 0x0102030405060708UL);
            Assert.True(back.GetField(6, out byte[] bytes) && bytes.Length == 3 && bytes[2] == 7);
            Assert.True(back.GetField(7, out Record rec) && rec.GetField(1, out string t) && t == "inner");
        }

        private class CapturingLog : IPrxLog
        {
            public List<string> Lines = new List<string>();
            public nint LoggerContext { get; set; }
            public void WriteError(string m, int t, string f, params object[] a) => Lines.Add("E " + string.Format(f, a));
            public void WriteDebug(string m, int t, string f, params object[] a) => Lines.Add("D " + string.Format(f, a));
            public void WriteInfo(string m, int t, string f, params object[] a) => Lines.Add("I " + string.Format(f, a));
            public void WriteWarning(string m, int t, string f, params object[] a) => Lines.Add("W " + string.Format(f, a));
            public void WriteException(string m, int t, Exception ex) => Lines.Add("X " + ex.Message);
        }

        [Fact]
        public void LoggerFiltersByLevelAndDebugFlags()
        {
            var log = new CapturingLog();
            var oldLevel = LogManager.LogLevel;
            var oldFlags = LogManager.DebugFlags;
            LogManager.PrxLog = log;
            try
            {
                var logger = new InstanceLogger(new Logger("test"), "p::");
                LogManager.LogLevel = LogLevel.Warning;
                LogManager.DebugFlags = DBG.ASF;
                logger.WriteInfo("info {0}", 1);
                logger.WriteWarning("warn {0}", 2);
                logger.WriteDebug(DBG.ASF, "debug {0}", 3);
                LogManager.LogLevel = LogLevel.Debug;
                logger.WriteDebug(DBG.RPC, "debug {0}", 4);
                logger.WriteDebug(DBG.ASF, "debug {0}", 5);
                logger.WriteInfo(DBG.RPC, "info {0}", 6);
                Assert.Equal(new[] { "W p::warn 2", "D p::debug 5" }, log.Lines);
            }
            finally
            {
                LogManager.LogLevel = oldLevel;
                LogManager.DebugFlags = oldFlags;
            }
        }

        private class MemoryConfig : EmptyConfigHandler, IPrxConfigHandler
        {
            public Dictionary<string, string> Values = new Dictionary<string, string>();
            void IPrxConfigHandler.GetValue(string name, out string value) => Values.TryGetValue(name, out value);
            void IPrxConfigHandler.SetValue(string name, string value) => Values[name] = value;
        }

        [Fact]
        public void HostPinIsSixDigitsInRangeAndKept()
        {
            for (int i = 0; i < 200; i++)
            {
                int pin = int.Parse(WorkstationConfig.NewPIN());
                Assert.InRange(pin, 100_000, 999_999);
            }
            var old = Global.Handler;
            var config = new MemoryConfig();
            Global.Handler = config;
            try
            {
                Assert.Equal(WorkstationConfig.Instance.HostPIN, config.Values["prxhostpin"]);
            }
            finally
            {
                Global.Handler = old;
            }
        }
    }
}
