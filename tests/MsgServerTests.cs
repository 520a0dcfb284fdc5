using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Proxy.Mono.Utility.PrxCom;
using Xunit;
using Record = Proxy.Mono.Utility.PrxCom.Record;

// The message server (006 MsgServer) over the control mediums of a loopback connection whose two
// ends are ClientApplications made by ServerMgr (see ServerMgrTests): the gateway's end calls the
// host's end.
[Collection("ServerMgr")]
public class MsgServerTests
{
    sealed class Server : MessageServer
    {
        public readonly TaskCompletionSource Started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<int> Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        int reason = -1;
        protected override void OnRequestStart() => Started.TrySetResult();
        protected override void CloseData(int closeReason) => reason = closeReason;
        protected override void OnDisconnect() => Closed.TrySetResult(reason);
    }

    // Answers SetAppName(s, i) with 7 and (S@reference, i + 1).
    sealed class Echo : IMsgSrvRequestTarget
    {
        public int Request(Message request, IMsgSrvReplyTarget replyTarget)
        {
            object[] p = new RpcCommand(request).Params;
            RpcReply reply = new RpcReply(7);
            reply.AddReplyParam(((string)p[0]).ToUpperInvariant() + "@" + ((IMsgSrvMessageServer)replyTarget).CurrentConnection.Reference);
            reply.AddReplyParam((int)p[1] + 1);
            replyTarget.Reply(new Message(request.ID, (uint)MsgFlags.Response, reply.GetBytes()));
            return 0;
        }
    }

    // Rows of (key: index, value: text).
    sealed class Rows : IMsgSrvDataset
    {
        public readonly List<string> Values = new() { "a", "b" };
        int current;
        public int EnumStart(Record record) { current = -1; return 0; }
        public int EnumNext() => ++current < Values.Count ? 0 : 1;
        public int GetCurrent(out Record record) { record = Row(current); return 0; }
        public int EnumEnd() => 0;
        public int SetRecord(uint nFlags, Record record) => SetGetRecord(nFlags, record, out _);
        public int SetGetRecord(uint nFlags, Record record, out Record recordGet)
        {
            record.GetField(0, out int key);
            record.GetField(1, out string value);
            Values[key] = value;
            recordGet = Row(key);
            return 0;
        }
        public int DeleteRecord(uint nFlags, Record record) => unchecked((int)0x80004001);
        public int GetRecord(Record record, out Record recordGet) { recordGet = null; return unchecked((int)0x80004001); }
        public int EnableNotification(uint nFlags, uint nBitFlags, Record record) => unchecked((int)0x80004001);
        Record Row(int key) { var r = new Record(); r.AddField(0, key); r.AddField(1, Values[key]); return r; }
    }

    static async Task<(Server Host, Server Gateway)> Connect(IMsgSrvRequestTarget target = null, IMsgSrvDataset dataset = null)
    {
        var (hostApp, gatewayApp) = await ServerMgrTests.Connect("rev-cHD", "gw", MediumType.MEDIUM_HOSTDATA_CLIENT, MediumType.MEDIUM_GWDATA_SERVER, 7);
        var host = new Server { RpcDirectory = new RpcDirectory(), DbDirectory = new DbDirectory() };
        if (target != null)
            host.RpcDirectory.RegisterServer((uint)ProxyFunction.HostFunctions, target);
        if (dataset != null)
            host.DbDirectory.RegisterDataset("rows", (table, replyTarget) => dataset, new[] { new SchemaField("key", 'i', 0), new SchemaField("value", 's', 1) });
        var gateway = new Server();
        host.Start(hostApp);
        gateway.Start(gatewayApp);
        await gateway.Started.Task.WaitAsync(ServerMgrTests.Limit);
        return (host, gateway);
    }

    // A dataset request on "rows"; returns the answer and its records.
    static (int Hr, List<Record> Records) Dataset(MessageServer server, DbOperation op, uint flags, Record record)
    {
        var data = new MemoryStream();
        var w = new BinaryWriter(data);
        w.Write((byte)op); w.Write(flags); w.Write(0u); w.Write((ushort)4); w.Write(Encoding.UTF8.GetBytes("rows")); w.Write(record.Data);
        Assert.Equal((int)ReturnValue.Success, server.Invoke((uint)MsgFlags.Dataset, data.ToArray(), out Message reply));
        var r = new BinaryReader(new MemoryStream(reply.Data));
        int hr = r.ReadInt32();
        var records = new List<Record>();
        while (r.BaseStream.Position < r.BaseStream.Length)
            records.Add(new Record(r.ReadBytes((int)r.ReadUInt32())));
        return (hr, records);
    }

    [Fact]
    public async Task RpcCall_ReachesTheRegisteredTarget_AndItsReplyComesBackWithParameters()
    {
        var (host, gateway) = await Connect(new Echo());
        var call = new RpcClient(gateway, (uint)HostFunctions.SetAppName);
        Assert.Equal(7, call.Invoke("app", 41));
        Assert.Equal(new object[] { "APP@gw", 42 }, call.ReplyParams);
        gateway.Close();
    }

    [Fact]
    public async Task UnregisteredFunction_AnswersUnimplemented()
    {
        var (host, gateway) = await Connect(new Echo());
        Assert.Equal((int)ReturnValue.Unimplemented, new RpcClient(gateway, (uint)ProxyFunction.HostFunctions + 200).Invoke());
        gateway.Close();
    }

    [Fact]
    public async Task DatasetRequests_EnumerateAndUpdateTheRegisteredDataset()
    {
        var rows = new Rows();
        var (host, gateway) = await Connect(dataset: rows);

        var (hr, records) = Dataset(gateway, DbOperation.Enumerate, 0, new Record());
        Assert.Equal(0, hr);
        Assert.Equal(new[] { "a", "b" }, records.ConvertAll(r => { r.GetField(1, out string v); return v; }));

        var update = new Record();
        update.AddField(0, 1);
        update.AddField(1, "B!");
        (hr, records) = Dataset(gateway, DbOperation.SetGet, MsgSrvDbFlags.DB_UPDATE, update);
        Assert.Equal(0, hr);
        records[0].GetField(1, out string value);
        Assert.Equal("B!", value);
        Assert.Equal(new[] { "a", "B!" }, rows.Values);
        gateway.Close();
    }

    [Fact]
    public async Task ClosingTheConnection_ReachesOnDisconnectOnBothEnds()
    {
        var (host, gateway) = await Connect();
        gateway.Close();
        Assert.Equal(0, await host.Closed.Task.WaitAsync(ServerMgrTests.Limit));
        Assert.Equal(0, await gateway.Closed.Task.WaitAsync(ServerMgrTests.Limit));
    }
}
