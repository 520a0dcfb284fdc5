using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Proxy.Mono.Utility.PrxCom;

// Dataset requests and replies; their layout is written down in Message.cs.

namespace Proxy.Mono.Transport.MsgServer
{
	/// <summary>
	/// A field of a dataset's schema: name, type letter and the field id records use.
	/// </summary>
	public struct SchemaField
	{
		public string name;
		public char type;
		public uint key;

		public SchemaField(string name, char type, uint key)
		{
			this.name = name;
			this.type = type;
			this.key = key;
		}
	}

	/// <summary>
	/// Flags of dataset set requests.
	/// </summary>
	public static class MsgSrvDbFlags
	{
		public const uint DB_UPDATE = 2;
	}

	/// <summary>
	/// A dataset served to one connection (the reply target it was made for).
	/// </summary>
	public interface IMsgSrvDataset
	{
		int EnumStart(Record record);
		int EnumNext();
		int GetCurrent(out Record record);
		int EnumEnd();
		int SetRecord(uint nFlags, Record record);
		int SetGetRecord(uint nFlags, Record record, out Record recordGet);
		int DeleteRecord(uint nFlags, Record record);
		int GetRecord(Record record, out Record recordGet);
		int EnableNotification(uint nFlags, uint nBitFlags, Record record);
	}

	public delegate IMsgSrvDataset DatasetFactory(string table, IMsgSrvReplyTarget replyTarget);

	/// <summary>
	/// Operations of a dataset request.
	/// </summary>
	public enum DbOperation : byte
	{
		Enumerate = 1,		// EnumStart with the record, GetCurrent while EnumNext answers S_OK, EnumEnd
		Get = 2,
		Set = 3,
		SetGet = 4,
		Delete = 5,
		EnableNotification = 6,
		Schema = 7			// one record: per schema field its id, holding its type letter and name
	}

	/// <summary>
	/// Serves dataset requests to the datasets registered by table name. Each connection gets its
	/// own dataset object per table, made by the table's factory on its first request.
	/// </summary>
	public sealed class DbDirectory : IMsgSrvRequestTarget
	{
		private sealed class Registration
		{
			public DatasetFactory Factory;
			public SchemaField[] Schema;
		}

		private readonly Dictionary<string, Registration> tables = new Dictionary<string, Registration>();
		private readonly ConditionalWeakTable<IMsgSrvReplyTarget, Dictionary<string, IMsgSrvDataset>> open = new ConditionalWeakTable<IMsgSrvReplyTarget, Dictionary<string, IMsgSrvDataset>>();

		public void RegisterDataset(string table, DatasetFactory factory, SchemaField[] schema)
		{
			lock (tables)
				tables[table] = new Registration { Factory = factory, Schema = schema };
		}

		public int Request(Message request, IMsgSrvReplyTarget replyTarget)
		{
			BinaryReader r = new BinaryReader(new MemoryStream(request.Data));
			DbOperation op = (DbOperation)r.ReadByte();
			uint flags = r.ReadUInt32();
			uint bitFlags = r.ReadUInt32();
			string table = Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
			Record record = new Record(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));

			Registration registration;
			lock (tables)
				tables.TryGetValue(table, out registration);
			if (registration == null) {
				RpcServer.Reply((int)ReturnValue.Unimplemented, request.ID, replyTarget);
				return (int)ReturnValue.Unimplemented;
			}

			IMsgSrvDataset dataset;
			Dictionary<string, IMsgSrvDataset> datasets = open.GetValue(replyTarget, t => new Dictionary<string, IMsgSrvDataset>());
			lock (datasets) {
				if (!datasets.TryGetValue(table, out dataset))
					datasets[table] = dataset = registration.Factory(table, replyTarget);
			}

			int hr;
			RecordSet records = new RecordSet();
			Record result = null;
			lock (dataset) {
				switch (op) {
				case DbOperation.Enumerate:
					hr = dataset.EnumStart(record);
					if (hr >= 0) {
						while (dataset.EnumNext() == 0) {
							hr = dataset.GetCurrent(out result);
							if (hr < 0)
								break;
							records.Add(result);
						}
						result = null;
						dataset.EnumEnd();
					}
					break;
				case DbOperation.Get: hr = dataset.GetRecord(record, out result); break;
				case DbOperation.Set: hr = dataset.SetRecord(flags, record); break;
				case DbOperation.SetGet: hr = dataset.SetGetRecord(flags, record, out result); break;
				case DbOperation.Delete: hr = dataset.DeleteRecord(flags, record); break;
				case DbOperation.EnableNotification: hr = dataset.EnableNotification(flags, bitFlags, record); break;
				case DbOperation.Schema:
					hr = 0;
					result = new Record();
					foreach (SchemaField field in registration.Schema)
						result.AddField(field.key, field.type + field.name);
					break;
				default: hr = (int)ReturnValue.Unimplemented; break;
				}
			}
			if (result != null)
				records.Add(result);

			MemoryStream data = new MemoryStream();
			BinaryWriter w = new BinaryWriter(data);
			w.Write(hr);
			foreach (Record rec in records) {
				w.Write((uint)rec.Data.Length);
				w.Write(rec.Data);
			}
			w.Flush();
			replyTarget.Reply(new Message(request.ID, (uint)MsgFlags.Response, data.ToArray()));
			return hr;
		}
	}
}
