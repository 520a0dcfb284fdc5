using ProxyPort.Common;
using Foundation;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using static Newtonsoft.Json.JsonConvert;
using System.Security.Cryptography.X509Certificates;
using Proxy.Mono.Utility.PrxCom;
using System.Threading;
using Proxy.Mono.Utility;
using ProxyPort.PortConfig;

namespace Proxy.Mono.Host.PhSettings
{
    sealed class Timer : CancellationTokenSource, IDisposable
    {
        internal Timer(TimerCallback callback, object state, int dueTime, int period)
        {
            Task.Delay(dueTime, Token).ContinueWith((t, s) =>
            {
                var tuple = (Tuple<TimerCallback, object>)s;
                tuple.Item1(tuple.Item2);

            }, Tuple.Create(callback, state),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted,
            TaskScheduler.Default);
        }

        public new void Dispose()
        {
            Cancel();
        }
    }

    public class SettingsCreator : CustomCreationConverter<Settings>
    {
        private Settings instance_;

        public SettingsCreator(Settings instance)
        {
            this.instance_ = instance;
        }

        public override Settings Create(Type objectType)
        {
            return this.instance_;
        }
    }

    [Preserve(AllMembers = true)]
    public class ConvertRecordToFieldArray : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(byte[]));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load key/value list from stream
            KeyValueList<string, string> keyValuePairList = (KeyValueList<string, string>)serializer.Deserialize(reader, typeof(KeyValueList<string, string>));

            // Create target object 
            var record = new Record();
            uint fieldNum = 0;
            foreach (var keyValuePair in keyValuePairList)
            {
                record.AddField(fieldNum++, keyValuePair.Key);
                record.AddField(fieldNum++, keyValuePair.Value);
            }
            return record;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            KeyValueList<string, string> keyValuePairList = new KeyValueList<string, string> { };
            var record = (Record)value;
            var numFields = record.GetNumFields();
            uint fieldNumber = 0;
            string field1 = ""; 
            while (record.GetField(fieldNumber++, out field1))
            {
                string field2 = "";
                if (record.GetField(fieldNumber++, out field2))
                {
                    keyValuePairList.Add(field1, field2);
                }
            }
            serializer.Serialize(writer, keyValuePairList);
        }
    }
    delegate void TimerCallback(object state);
}
