// Stand-in for Microsoft SQL Server (a small TDS endpoint over a SQLite file) used for development and tests.
// TDS 7.4 wire format pieces: packets, tokens the server sends, and RPC parameters the client sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStub
{
	/// <summary>A TDS type as written in TYPE_INFO: type byte, length (0xFFFF = "max"/PLP) and collation for character types.</summary>
	sealed class TdsType
	{
		public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, BigVarBin = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD, BigChar = 0xAF,
			NVarChar = 0xE7, NChar = 0xEF, Text = 0x23, NText = 0x63, Image = 0x22;

		// SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, flags 0xD0 (ignore case/kana/width), sort id 52 (code page 1252).
		public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		public static readonly Encoding Ansi = Encoding.GetEncoding(1252);

		public byte Type;
		public int Len;
		public byte[] Collation = DefaultCollation;

		public TdsType(byte type, int len)
		{
			Type = type;
			Len = len;
		}

		public bool IsFixedN => Type == IntN || Type == BitN || Type == FltN;
		public bool IsLong => Type == Text || Type == NText || Type == Image;
		public bool IsChar => Type == BigVarChar || Type == BigChar || Type == NVarChar || Type == NChar || Type == Text || Type == NText;
		public bool IsUnicode => Type == NVarChar || Type == NChar || Type == NText;
		public bool IsPlp => !IsFixedN && !IsLong && Len == 0xFFFF;
	}

	/// <summary>Builds a token stream (the payload of a tabular-result message).</summary>
	sealed class TokenWriter
	{
		readonly MemoryStream ms = new MemoryStream();
		readonly BinaryWriter w;

		public TokenWriter()
		{
			w = new BinaryWriter(ms);
		}

		public byte[] ToArray()
		{
			w.Flush();
			return ms.ToArray();
		}

		public void U8(int v) => w.Write((byte)v);
		public void U16(int v) => w.Write((ushort)v);
		public void I32(int v) => w.Write(v);
		public void U32(uint v) => w.Write(v);
		public void U64(ulong v) => w.Write(v);
		public void Bytes(byte[] b) => w.Write(b);

		public void BVarChar(string s)
		{
			U8(s.Length);
			Bytes(Encoding.Unicode.GetBytes(s));
		}

		public void UsVarChar(string s)
		{
			U16(s.Length);
			Bytes(Encoding.Unicode.GetBytes(s));
		}

		public void EnvChange(int type, string newValue, string oldValue)
		{
			U8(0xE3);
			U16(1 + 1 + 2 * newValue.Length + 1 + 2 * oldValue.Length);
			U8(type);
			BVarChar(newValue);
			BVarChar(oldValue);
		}

		public void CollationChange()
		{
			U8(0xE3);
			U16(1 + 1 + 5 + 1);
			U8(7);
			U8(5);
			Bytes(TdsType.DefaultCollation);
			U8(0);
		}

		public void LoginAck()
		{
			const string prog = "Microsoft SQL Server";
			U8(0xAD);
			U16(1 + 4 + 1 + 2 * prog.Length + 4);
			U8(1);
			Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			BVarChar(prog);
			Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
		}

		/// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF). Status: 1 more, 2 error, 0x10 count valid, 0x20 attention.</summary>
		public void Done(int token, int status, int curCmd, long count)
		{
			U8(token);
			U16(status);
			U16(curCmd);
			U64((ulong)Math.Max(count, 0));
		}

		public void Error(int number, string message)
		{
			if (message.Length > 4000)
			{
				message = message.Substring(0, 4000);
			}
			const string server = "sqlite";
			U8(0xAA);
			U16(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4);
			I32(number);
			U8(1);
			U8(16);
			UsVarChar(message);
			BVarChar(server);
			BVarChar("");
			I32(1);
		}

		public void ReturnStatus(int value)
		{
			U8(0x79);
			I32(value);
		}

		public void ColMetadata(IList<TdsType> types, IList<string> names)
		{
			U8(0x81);
			U16(types.Count);
			for (int i = 0; i < types.Count; i++)
			{
				U32(0);
				// Every column is announced as nullable with user type 0, whatever its source; SQL
				// Server reports each column's real nullability.
				U16(0x0001);
				TypeInfo(types[i]);
				string name = names[i] ?? "";
				BVarChar(name.Length > 128 ? name.Substring(0, 128) : name);
			}
		}

		public void Row(IList<TdsType> types, object[] values)
		{
			U8(0xD1);
			for (int i = 0; i < types.Count; i++)
			{
				Value(types[i], values[i]);
			}
		}

		public void ReturnValue(int ordinal, string name, TdsType type, object value)
		{
			U8(0xAC);
			U16(ordinal);
			BVarChar(name);
			U8(0x01);
			U32(0);
			U16(0x0001);
			TypeInfo(type);
			Value(type, value);
		}

		public void TypeInfo(TdsType t)
		{
			U8(t.Type);
			if (t.IsFixedN)
			{
				U8(t.Len);
				return;
			}
			if (t.IsLong)
			{
				// Result columns of text, ntext or image make this stub throw, while SQL Server
				// returns such columns.
				throw new NotSupportedException("text/ntext/image values cannot be returned");
			}
			U16(t.Len);
			if (t.IsChar)
			{
				Bytes(t.Collation);
			}
		}

		public void Value(TdsType t, object v)
		{
			bool isNull = v == null || v is DBNull;
			if (t.IsFixedN)
			{
				if (isNull)
				{
					U8(0);
				}
				else if (t.Type == TdsType.FltN)
				{
					double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
					U8(t.Len);
					Bytes(t.Len == 4 ? BitConverter.GetBytes((float)d) : BitConverter.GetBytes(d));
				}
				else
				{
					long l = Convert.ToInt64(v, CultureInfo.InvariantCulture);
					U8(t.Len);
					Bytes(BitConverter.GetBytes(l).AsSpan(0, t.Len).ToArray());
				}
				return;
			}
			byte[] data = null;
			if (!isNull)
			{
				data = v as byte[] ?? (t.IsUnicode ? Encoding.Unicode : TdsType.Ansi).GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
			}
			if (t.IsPlp)
			{
				if (data == null)
				{
					U64(ulong.MaxValue);
					return;
				}
				U64((ulong)data.Length);
				if (data.Length > 0)
				{
					U32((uint)data.Length);
					Bytes(data);
				}
				U32(0);
				return;
			}
			if (data == null)
			{
				U16(0xFFFF);
				return;
			}
			U16(data.Length);
			Bytes(data);
		}
	}

	/// <summary>One RPC parameter as the client sent it.</summary>
	sealed class RpcParam
	{
		public string Name;
		public bool IsOutput;
		public TdsType Type;
		public object Value;
	}

	/// <summary>Reads the client's messages: RPC requests and the parameters in them.</summary>
	sealed class TdsReader
	{
		readonly BinaryReader r;

		public TdsReader(byte[] message)
		{
			r = new BinaryReader(new MemoryStream(message));
		}

		public bool AtEnd => r.BaseStream.Position >= r.BaseStream.Length;

		public int U8() => r.ReadByte();
		public int U16() => r.ReadUInt16();
		public uint U32() => r.ReadUInt32();

		public string Chars(int count) => Encoding.Unicode.GetString(r.ReadBytes(count * 2));

		public string Rest() => Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));

		/// <summary>ALL_HEADERS: its first DWORD is its total length, itself included.</summary>
		public void SkipAllHeaders()
		{
			uint total = U32();
			// The headers are skipped unread, so a transaction descriptor sent in them has no
			// effect here, unlike in SQL Server.
			r.BaseStream.Position += total - 4;
		}

		public RpcParam Param()
		{
			var p = new RpcParam { Name = Chars(U8()) };
			p.IsOutput = (U8() & 0x01) != 0;
			byte type = (byte)U8();
			switch (type)
			{
				case TdsType.IntN:
				case TdsType.BitN:
				case TdsType.FltN:
				{
					p.Type = new TdsType(type, U8());
					int len = U8();
					byte[] b = r.ReadBytes(len);
					if (len == 0)
					{
						p.Value = DBNull.Value;
					}
					else if (type == TdsType.FltN)
					{
						p.Value = len == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
					}
					else
					{
						long v = 0;
						for (int i = len - 1; i >= 0; i--)
						{
							v = (v << 8) | b[i];
						}
						p.Value = len == 4 ? (int)v : len == 2 ? (short)v : v;
					}
					return p;
				}
				case TdsType.BigVarChar:
				case TdsType.BigChar:
				case TdsType.NVarChar:
				case TdsType.NChar:
				case TdsType.BigVarBin:
				case TdsType.BigBinary:
				{
					p.Type = new TdsType(type, U16());
					if (p.Type.IsChar)
					{
						p.Type.Collation = r.ReadBytes(5);
					}
					p.Value = Decode(p.Type, p.Type.IsPlp ? Plp() : Chunk(U16(), 0xFFFF));
					return p;
				}
				case TdsType.Text:
				case TdsType.NText:
				case TdsType.Image:
				{
					p.Type = new TdsType(type, (int)U32());
					if (p.Type.IsChar)
					{
						p.Type.Collation = r.ReadBytes(5);
					}
					p.Value = Decode(p.Type, Chunk(U32(), uint.MaxValue));
					return p;
				}
				default:
					throw new NotSupportedException($"parameter {p.Name}: TDS type 0x{type:X2} is not supported by this stand-in");
			}
		}

		byte[] Chunk(long len, long nullLen) => len == nullLen ? null : r.ReadBytes((int)len);

		byte[] Plp()
		{
			if (r.ReadUInt64() == ulong.MaxValue)
			{
				return null;
			}
			var ms = new MemoryStream();
			for (uint len = U32(); len != 0; len = U32())
			{
				ms.Write(r.ReadBytes((int)len));
			}
			return ms.ToArray();
		}

		static object Decode(TdsType t, byte[] data)
		{
			if (data == null)
			{
				return DBNull.Value;
			}
			if (!t.IsChar)
			{
				return data;
			}
			return (t.IsUnicode ? Encoding.Unicode : TdsType.Ansi).GetString(data);
		}
	}
}
