using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;
using Proxy.Mono.Common.Constants;
using Proxy.Mono.Host.PhSettings;
using Proxy.Mono.Utility.PrxCom;
using Xunit;
using Record = Proxy.Mono.Utility.PrxCom.Record;

namespace Tests
{
    public class SettingsTests
    {
        private static GatewayConfig Gateway(string station)
        {
            return new GatewayConfig { StationSpecifier = station, Protocol = "TCP", Port = 2303 };
        }

        private static string[] Stations(GatewayConfigList list)
        {
            Assert.Equal(Enumerable.Range(0, list.Count), list.Select(g => g.Ordinal));
            return list.Select(g => g.StationSpecifier).ToArray();
        }

        [Fact]
        public void SavedSettingsLoadBackEqual()
        {
            var settings = new Settings();
            settings.StationName = "phone";
            settings.Permission = 2;
            settings.ExtensionTagsAsDictionary = new Dictionary<string, string> { { "dept", "sales" } };
            GatewayConfig gateway = settings.AddGatewayConfig("", "TCP", 2303, "gw.test", 1, -1);
            gateway.SharedSecret = "secret";
            gateway.LastUpdate = DateTime.UtcNow;
            gateway.CertError = new ProxyCertError { Error = 5, Cert = new ProxyEncodedCert { Thumbprint = new byte[] { 1, 2 }, Name = "cn" } };

            string json = settings.SaveSettings();
            var loaded = new Settings();
            loaded.LoadSettings(json);

            Assert.Equal(json, loaded.SaveSettings());
            Assert.Equal(gateway.LastUpdate, loaded.GatewayConfigs[0].LastUpdate);
            Assert.Equal("sales", loaded.ExtensionTagsAsDictionary["dept"]);

            // A context loaded without settings is saved with none.
            var contexts = new SettingsContextManager();
            contexts.LoadSettingsContext("sales");
            Assert.DoesNotContain(@"""settings""", contexts.Serialize());
        }

        [Fact]
        public void WebConsoleSettingsLoad()
        {
            var settings = new Settings();
            settings.LoadSettings(@"{""stationname"":""Sales phone"",
                ""gatewayconfigs"":[{""stationspecifier"":""gw1.test"",""protocol"":""TCP"",""port"":2303,""sharedsecret"":""abc""},
                                    {""stationspecifier"":""gw2.test"",""protocol"":""WSS"",""port"":443,""sharedsecret"":""def""}],
                ""extensiontags"":[{""Key"":""dept"",""Value"":""sales""},{""Key"":""site"",""Value"":""north""}],
                ""preferredgateway"":{""stationspecifier"":""gw2.test"",""protocol"":""WSS"",""port"":443}}");

            Assert.Equal("Sales phone", settings.StationName);
            Assert.Equal(new[] { "gw1.test", "gw2.test" }, Stations(settings.GatewayConfigs));
            GatewayConfig gw2 = settings.GatewayConfigs[1];
            Assert.Equal(("WSS", 443, "def", "WSS:443"), (gw2.Protocol, gw2.Port, gw2.SharedSecret, gw2.ProtocolForSerialization));
            Assert.False(string.IsNullOrEmpty(gw2.Key));
            Assert.Equal(new Dictionary<string, string> { { "dept", "sales" }, { "site", "north" } }, settings.ExtensionTagsAsDictionary);
            Assert.Equal(("gw2.test", "WSS", 443), (settings.PreferredGatewayConfig.Stationspecifier, settings.PreferredGatewayConfig.Protocol, settings.PreferredGatewayConfig.Port));
        }

        [Fact]
        public void GatewayListInsertsDeletesAndRefusesDuplicates()
        {
            var list = new GatewayConfigList();
            GatewayConfig a = Gateway("a"), b = Gateway("b"), c = Gateway("c");
            list.Insert(-1, a);
            list.Insert(-1, b);
            list.Insert(0, c);
            Assert.Equal(new[] { "c", "a", "b" }, Stations(list));

            Assert.Equal(ErrorCode.A_OK, list.Delete(b.Key));
            Assert.Equal(ErrorCode.A_INVALID_ARG, list.Delete(b.Key));
            Assert.Equal(new[] { "c", "a" }, Stations(list));

            var loaded = new GatewayConfigList();
            loaded.Deserialize((JsonArray)JsonValue.Parse(@"[{""stationspecifier"":""gw"",""protocol"":""TCP"",""port"":1},
                {""stationspecifier"":""GW"",""protocol"":""tcp"",""port"":1}, {""protocol"":""TCP""},
                {""stationspecifier"":""gw"",""protocol"":""TCP"",""port"":2}]"));
            Assert.Equal(new[] { "TCP:1", "TCP:2" }, loaded.Select(g => g.ProtocolForSerialization));
            int changes = 0;
            loaded.SettingsChanged += id => changes++;
            loaded[0].SharedSecret = "new";
            Assert.Equal(1, changes);   // a loaded gateway's change is told once
        }

        [Fact]
        public void LicenseSummaryReportsNoLicence()
        {
            Assert.Equal(0, LicenseSummaryDataset.Factory("licensesummary", null).GetRecord(new Record(), out Record record));
            foreach (string name in new[] { "islicensevalid", "istriallicense", "isfipsmode", "capabilityA", "capabilityB", "capabilityC", "capabilityE", "capabilityH", "capabilityT" })
            {
                Assert.True(record.GetField(LicenseSummaryDataset.GetFieldIndex(name), out int value), name);
                Assert.Equal(0, value);
            }
        }

        [Fact]
        public void LicenseGetAfterEnumeratingTheEmptyListFindsNothing()
        {
            var licenses = LicenseDataset.Factory("license", null);
            Assert.Equal(0, licenses.EnumStart(new Record()));
            Assert.Equal(1, licenses.EnumNext());
            Assert.Equal((int)PrxErrorCode.E_NOT_FOUND, licenses.GetRecord(new Record(), out _));
        }
    }
}
