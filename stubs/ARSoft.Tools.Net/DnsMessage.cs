// Stand-in for ARSoft.Tools.Net 1.x (not served for .NET Framework): the DNS message members that this project calls, and their wire format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ARSoft.Tools.Net.Dns
{
	public enum RecordType : ushort { A = 1, Ns = 2, CName = 5, Soa = 6, Ptr = 12, Mx = 15, Txt = 16, Afsdb = 18, Aaaa = 28, Opt = 41 }

	public enum RecordClass : ushort { INet = 1 }

	public enum ReturnCode : ushort { NoError = 0, ServerFailure = 2, NameError = 3 }

	public class DnsMessageBase
	{
		internal ushort TransactionID;
		internal ushort Flags;

		public bool IsQuery { get { return !Flag(0x8000); } set { Flag(0x8000, !value); } }
		public ReturnCode ReturnCode { get { return (ReturnCode)(Flags & 0xF); } set { Flags = (ushort)(Flags & ~0xF | (int)value); } }

		internal bool Flag(int mask)
		{
			return (Flags & mask) != 0;
		}

		internal void Flag(int mask, bool value)
		{
			Flags = (ushort)(value ? Flags | mask : Flags & ~mask);
		}
	}

	public class DnsMessage : DnsMessageBase
	{
		public List<DnsQuestion> Questions { get; private set; } = new List<DnsQuestion>();
		public List<DnsRecordBase> AnswerRecords { get; set; } = new List<DnsRecordBase>();
		public List<DnsRecordBase> AuthorityRecords { get; private set; } = new List<DnsRecordBase>();
		public List<DnsRecordBase> AdditionalRecords { get; private set; } = new List<DnsRecordBase>();
		public bool IsAuthoritiveAnswer { get { return Flag(0x400); } set { Flag(0x400, value); } }
		public bool IsTruncated { get { return Flag(0x200); } set { Flag(0x200, value); } }
		public bool IsRecursionDesired { get { return Flag(0x100); } set { Flag(0x100, value); } }
		public bool IsRecursionAllowed { get { return Flag(0x80); } set { Flag(0x80, value); } }

		internal static DnsMessage Parse(byte[] data)
		{
			var reader = new DnsReader(data);
			var message = new DnsMessage { TransactionID = reader.UShort(), Flags = reader.UShort() };
			int questions = reader.UShort(), answers = reader.UShort(), authorities = reader.UShort(), additionals = reader.UShort();
			for (var i = 0; i < questions; i++)
			{
				message.Questions.Add(new DnsQuestion(reader.Name(), (RecordType)reader.UShort(), (RecordClass)reader.UShort()));
			}
			message.AnswerRecords = reader.Records(answers);
			message.AuthorityRecords = reader.Records(authorities);
			message.AdditionalRecords = reader.Records(additionals);
			return message;
		}

		/// <summary>
		/// This stub writes every name in full. The library compresses repeated names with
		/// pointers, so messages encoded here can be longer.
		/// </summary>
		internal byte[] Encode()
		{
			var writer = new DnsWriter();
			foreach (var number in new[] { TransactionID, Flags, Questions.Count, AnswerRecords.Count, AuthorityRecords.Count, AdditionalRecords.Count })
			{
				writer.UShort(number);
			}
			foreach (var question in Questions)
			{
				writer.Name(question.Name);
				writer.UShort((int)question.RecordType);
				writer.UShort((int)question.RecordClass);
			}
			foreach (var record in AnswerRecords.Concat(AuthorityRecords).Concat(AdditionalRecords))
			{
				record.Encode(writer);
			}
			return writer.ToArray();
		}
	}

	public class DnsQuestion
	{
		public DnsQuestion(string name, RecordType recordType, RecordClass recordClass)
		{
			Name = name;
			RecordType = recordType;
			RecordClass = recordClass;
		}

		public string Name { get; private set; }
		public RecordType RecordType { get; private set; }
		public RecordClass RecordClass { get; private set; }
	}

	internal class DnsReader
	{
		private readonly byte[] _data;
		internal int Position;

		internal DnsReader(byte[] data)
		{
			_data = data;
		}

		internal ushort UShort()
		{
			return (ushort)(_data[Position++] << 8 | _data[Position++]);
		}

		internal uint UInt()
		{
			return (uint)UShort() << 16 | UShort();
		}

		internal byte[] Bytes(int count)
		{
			var bytes = new byte[count];
			Array.Copy(_data, Position, bytes, 0, count);
			Position += count;
			return bytes;
		}

		internal string Name()
		{
			var labels = new List<string>();
			var position = Position;
			var jumped = false;
			for (int length; (length = _data[position++]) != 0;)
			{
				if (length >= 0xC0)
				{
					if (!jumped)
					{
						Position = position + 1;
					}
					jumped = true;
					position = (length & 0x3F) << 8 | _data[position];
					continue;
				}
				labels.Add(Encoding.ASCII.GetString(_data, position, length));
				position += length;
			}
			if (!jumped)
			{
				Position = position;
			}
			return string.Join(".", labels);
		}

		internal string Text(int end)
		{
			var text = new StringBuilder();
			while (Position < end)
			{
				text.Append(Encoding.ASCII.GetString(Bytes(_data[Position++])));
			}
			return text.ToString();
		}

		internal List<DnsRecordBase> Records(int count)
		{
			var records = new List<DnsRecordBase>();
			for (var i = 0; i < count; i++)
			{
				records.Add(DnsRecordBase.Parse(this));
			}
			return records;
		}
	}

	internal class DnsWriter
	{
		private readonly MemoryStream _stream = new MemoryStream();

		internal void UShort(int value)
		{
			_stream.WriteByte((byte)(value >> 8));
			_stream.WriteByte((byte)value);
		}

		internal void UInt(uint value)
		{
			UShort((int)(value >> 16));
			UShort((int)value);
		}

		internal void Bytes(byte[] bytes)
		{
			_stream.Write(bytes, 0, bytes.Length);
		}

		internal void Name(string name)
		{
			foreach (var label in name.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
			{
				Text(label);
			}
			_stream.WriteByte(0);
		}

		internal void Text(string text)
		{
			var bytes = Encoding.ASCII.GetBytes(text);
			_stream.WriteByte((byte)bytes.Length);
			Bytes(bytes);
		}

		internal byte[] ToArray()
		{
			return _stream.ToArray();
		}
	}
}
