// Stand-in for ARSoft.Tools.Net 1.x (not served for .NET Framework): the resource records that this project reads; other types pass through as they came.
using System;
using System.Net;

namespace ARSoft.Tools.Net.Dns
{
	public class DnsRecordBase
	{
		private readonly byte[] _data;

		internal DnsRecordBase(string name, RecordType recordType, int timeToLive, byte[] data = null)
		{
			Name = name;
			RecordType = recordType;
			RecordClass = RecordClass.INet;
			TimeToLive = timeToLive;
			_data = data;
		}

		public string Name { get; set; }
		public RecordType RecordType { get; private set; }
		public RecordClass RecordClass { get; private set; }
		public int TimeToLive { get; private set; }

		protected byte[] Data { get { return _data; } }

		internal virtual void EncodeData(DnsWriter writer)
		{
			writer.Bytes(_data);
		}

		internal void Encode(DnsWriter writer)
		{
			writer.Name(Name);
			writer.UShort((int)RecordType);
			writer.UShort((int)RecordClass);
			writer.UInt((uint)TimeToLive);
			var data = new DnsWriter();
			EncodeData(data);
			var bytes = data.ToArray();
			writer.UShort(bytes.Length);
			writer.Bytes(bytes);
		}

		internal static DnsRecordBase Parse(DnsReader reader)
		{
			var name = reader.Name();
			var type = (RecordType)reader.UShort();
			var recordClass = (RecordClass)reader.UShort();
			var ttl = (int)reader.UInt();
			var length = reader.UShort();
			var end = reader.Position + length;
			DnsRecordBase record;
			switch (type)
			{
				case RecordType.A:
				case RecordType.Aaaa:
					var address = new IPAddress(reader.Bytes(length));
					record = type == RecordType.A ? (DnsRecordBase)new ARecord(name, ttl, address) : new AaaaRecord(name, ttl, address);
					break;
				case RecordType.CName:
					record = new CNameRecord(name, ttl, reader.Name());
					break;
				case RecordType.Ns:
					record = new NsRecord(name, ttl, reader.Name());
					break;
				case RecordType.Ptr:
					record = new PtrRecord(name, ttl, reader.Name());
					break;
				case RecordType.Mx:
					record = new MxRecord(name, ttl, reader.UShort(), reader.Name());
					break;
				case RecordType.Afsdb:
					record = new AfsdbRecord(name, ttl, reader.UShort(), reader.Name());
					break;
				case RecordType.Soa:
					record = new SoaRecord(name, ttl, reader.Name(), reader.Name(), reader.Bytes(20));
					break;
				case RecordType.Txt:
					record = new TxtRecord(name, ttl, reader.Text(end));
					break;
				case RecordType.Opt:
					record = new OptRecord(name, ttl, reader.Bytes(length));
					break;
				default:
					record = new DnsRecordBase(name, type, ttl, reader.Bytes(length));
					break;
			}
			record.RecordClass = recordClass;
			reader.Position = end;
			return record;
		}
	}

	public class ARecord : DnsRecordBase
	{
		public ARecord(string name, int timeToLive, IPAddress address)
			: base(name, RecordType.A, timeToLive, address.GetAddressBytes())
		{
			Address = address;
		}

		public IPAddress Address { get; private set; }
	}

	public class AaaaRecord : DnsRecordBase
	{
		public AaaaRecord(string name, int timeToLive, IPAddress address)
			: base(name, RecordType.Aaaa, timeToLive, address.GetAddressBytes())
		{
			Address = address;
		}

		public IPAddress Address { get; private set; }
	}

	public class CNameRecord : DnsRecordBase
	{
		public CNameRecord(string name, int timeToLive, string canonicalName)
			: base(name, RecordType.CName, timeToLive)
		{
			CanonicalName = canonicalName;
		}

		public string CanonicalName { get; private set; }

		internal override void EncodeData(DnsWriter writer)
		{
			writer.Name(CanonicalName);
		}
	}

	public class NsRecord : DnsRecordBase
	{
		internal NsRecord(string name, int timeToLive, string nameServer)
			: base(name, RecordType.Ns, timeToLive)
		{
			NameServer = nameServer;
		}

		public string NameServer { get; private set; }

		internal override void EncodeData(DnsWriter writer)
		{
			writer.Name(NameServer);
		}
	}

	public class PtrRecord : DnsRecordBase
	{
		internal PtrRecord(string name, int timeToLive, string pointerDomainName)
			: base(name, RecordType.Ptr, timeToLive)
		{
			PointerDomainName = pointerDomainName;
		}

		public string PointerDomainName { get; private set; }

		internal override void EncodeData(DnsWriter writer)
		{
			writer.Name(PointerDomainName);
		}
	}

	public class MxRecord : DnsRecordBase
	{
		private readonly ushort _preference;

		internal MxRecord(string name, int timeToLive, ushort preference, string exchangeDomainName)
			: base(name, RecordType.Mx, timeToLive)
		{
			_preference = preference;
			ExchangeDomainName = exchangeDomainName;
		}

		public string ExchangeDomainName { get; private set; }

		internal override void EncodeData(DnsWriter writer)
		{
			writer.UShort(_preference);
			writer.Name(ExchangeDomainName);
		}
	}

	public class AfsdbRecord : DnsRecordBase
	{
		internal AfsdbRecord(string name, int timeToLive, ushort subType, string hostname)
			: base(name, RecordType.Afsdb, timeToLive)
		{
			SubType = subType;
			Hostname = hostname;
		}

		public ushort SubType { get; private set; }
		public string Hostname { get; private set; }

		internal override void EncodeData(DnsWriter writer)
		{
			writer.UShort(SubType);
			writer.Name(Hostname);
		}
	}

	public class SoaRecord : DnsRecordBase
	{
		internal SoaRecord(string name, int timeToLive, string masterName, string responsibleName, byte[] numbers)
			: base(name, RecordType.Soa, timeToLive, numbers)
		{
			MasterName = masterName;
			ResponsibleName = responsibleName;
		}

		public string MasterName { get; private set; }
		public string ResponsibleName { get; private set; }
		/// <summary>
		/// Only the serial number is read from the 20 trailing bytes here. The library's SoaRecord
		/// also exposes the refresh, retry, expire and minimum TTL values as properties.
		/// </summary>
		public uint SerialNumber { get { return new DnsReader(Data).UInt(); } }

		internal override void EncodeData(DnsWriter writer)
		{
			writer.Name(MasterName);
			writer.Name(ResponsibleName);
			base.EncodeData(writer);
		}
	}

	public class TxtRecord : DnsRecordBase
	{
		public TxtRecord(string name, int timeToLive, string textData)
			: base(name, RecordType.Txt, timeToLive)
		{
			TextData = textData;
		}

		public string TextData { get; private set; }

		internal override void EncodeData(DnsWriter writer)
		{
			for (var i = 0; i < TextData.Length; i += 255)
			{
				writer.Text(TextData.Substring(i, Math.Min(255, TextData.Length - i)));
			}
		}
	}

	public class OptRecord : DnsRecordBase
	{
		internal OptRecord(string name, int timeToLive, byte[] options)
			: base(name, RecordType.Opt, timeToLive, options)
		{
		}

		/// <summary>
		/// In this stub, Options gives the raw option bytes as hyphenated hex text. In the library,
		/// Options is a list of parsed EDNS option objects.
		/// </summary>
		public string Options { get { return BitConverter.ToString(Data); } }
	}
}
