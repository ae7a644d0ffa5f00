// Stand-in for Microsoft SQL Server (a small TDS endpoint over a SQLite file) used for development and tests.
// Usage: SqlServer <port> <sqlite-file> [schema.sql ...]
// Serves PRELOGIN (no encryption), LOGIN7 (any SQL login), SQL batches and sp_executesql RPCs on 127.0.0.1:<port>,
// running the SQL against SQLite after a few T-SQL rewrites (see SqlText.Rewrite).
// Output parameters: a statement of the form `select @name = <expr>` or `set @name = <expr>` is run as `select <expr>`,
// its value is assigned to @name (visible to later statements of the same request) and returned in a RETURNVALUE token.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
	static class Program
	{
		static async Task<int> Main(string[] args)
		{
			if (args.Length < 2 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("usage: SqlServer <port> <sqlite-file> [schema.sql ...]");
				return 2;
			}
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			string connectionString = new SqliteConnectionStringBuilder { DataSource = args[1] }.ToString();
			using (var db = new SqliteConnection(connectionString))
			{
				db.Open();
				for (int i = 2; i < args.Length; i++)
				{
					foreach (string statement in SqlText.Split(SqlText.Rewrite(File.ReadAllText(args[i]))))
					{
						try
						{
							using var cmd = new SqliteCommand(statement, db);
							cmd.ExecuteNonQuery();
						}
						catch (SqliteException e) when (e.Message.Contains("already exists"))
						{
							Console.Error.WriteLine($"{args[i]}: {e.Message} (skipped)");
						}
					}
				}
			}
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine($"listening on 127.0.0.1:{port}");
			Console.Out.Flush();
			while (true)
			{
				TcpClient client = await listener.AcceptTcpClientAsync();
				_ = Task.Run(() => new Session(client, connectionString).Run());
			}
		}
	}

	static class SqlText
	{
		static readonly (Regex, string)[] rewrites =
		{
			(new Regex(@"\bisnull\s*\(", RegexOptions.IgnoreCase), "ifnull("),
			(new Regex(@"\bscope_identity\s*\(\s*\)", RegexOptions.IgnoreCase), "last_insert_rowid()"),
			(new Regex(@"\bint\s+identity\s*\([^)]*\)", RegexOptions.IgnoreCase), "integer"),
			(new Regex(@"\(\s*max\s*\)", RegexOptions.IgnoreCase), ""),
		};

		public static readonly Regex Assignment = new Regex(@"^\s*(?:select|set)\s+(@\w+)\s*=\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		public static string Rewrite(string sql)
		{
			foreach ((Regex re, string replacement) in rewrites)
			{
				sql = re.Replace(sql, replacement);
			}
			return sql;
		}

		/// <summary>Splits on ';' outside quotes, brackets and comments; drops comments and empty statements.</summary>
		public static List<string> Split(string sql)
		{
			var list = new List<string>();
			var sb = new StringBuilder();
			for (int i = 0; i < sql.Length; i++)
			{
				char c = sql[i];
				char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
				if (c == '\'' || c == '"' || c == '[' || c == '`')
				{
					int j = sql.IndexOf(c == '[' ? ']' : c, i + 1);
					j = j < 0 ? sql.Length - 1 : j;
					sb.Append(sql, i, j - i + 1);
					i = j;
				}
				else if (c == '-' && next == '-')
				{
					int j = sql.IndexOf('\n', i);
					i = j < 0 ? sql.Length : j - 1;
				}
				else if (c == '/' && next == '*')
				{
					int j = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
					i = j < 0 ? sql.Length : j + 1;
					sb.Append(' ');
				}
				else if (c == ';')
				{
					list.Add(sb.ToString());
					sb.Clear();
				}
				else
				{
					sb.Append(c);
				}
			}
			list.Add(sb.ToString());
			return list.FindAll(s => s.Trim().Length > 0);
		}
	}

	sealed class Session
	{
		const int PacketSize = 4096;
		const int TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;
		const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
		const int CmdSelect = 0xC1;

		readonly TcpClient client;
		readonly NetworkStream stream;
		readonly string connectionString;
		SqliteConnection db;
		byte packetId;

		public Session(TcpClient client, string connectionString)
		{
			this.client = client;
			this.connectionString = connectionString;
			stream = client.GetStream();
		}

		public void Run()
		{
			try
			{
				using (client)
				using (db = new SqliteConnection(connectionString))
				{
					db.Open();
					while (ReadMessage(out int type, out byte[] message))
					{
						var w = new TokenWriter();
						switch (type)
						{
							case 18:
								Send(PreloginResponse());
								continue;
							case 16:
								Login(message, w);
								break;
							case 1:
								Batch(message, w);
								break;
							case 3:
								Rpc(message, w);
								break;
							case 6:
								// The attention is only acknowledged with DONE. Each request here
								// runs to its end before the next message is read, so nothing is
								// cancelled, unlike in SQL Server.
								w.Done(TokDone, DoneAttn, 0, 0);
								break;
							default:
								w.Error(50000, $"TDS message type {type} is not supported by this stand-in");
								w.Done(TokDone, DoneError, 0, 0);
								break;
						}
						Send(w.ToArray());
					}
				}
			}
			catch (Exception e) when (e is IOException || e is SocketException || e is EndOfStreamException)
			{
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
			}
		}

		/// <summary>Reads one message, joining its packets up to the one with the EOM status bit.</summary>
		bool ReadMessage(out int type, out byte[] message)
		{
			type = 0;
			message = null;
			var body = new MemoryStream();
			var header = new byte[8];
			while (true)
			{
				int got = 0;
				while (got < 8)
				{
					int n = stream.Read(header, got, 8 - got);
					if (n == 0)
					{
						return false;
					}
					got += n;
				}
				type = header[0];
				int length = (header[2] << 8) | header[3];
				var payload = new byte[length - 8];
				stream.ReadExactly(payload);
				body.Write(payload);
				if ((header[1] & 0x01) != 0)
				{
					message = body.ToArray();
					return true;
				}
			}
		}

		void Send(byte[] data)
		{
			int offset = 0;
			do
			{
				int n = Math.Min(PacketSize - 8, data.Length - offset);
				var packet = new byte[n + 8];
				packet[0] = 4;
				packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
				packet[2] = (byte)((n + 8) >> 8);
				packet[3] = (byte)(n + 8);
				packet[5] = 0x33;
				packet[6] = ++packetId;
				Array.Copy(data, offset, packet, 8, n);
				stream.Write(packet);
				offset += n;
			}
			while (offset < data.Length);
		}

		/// <summary>
		/// SQL Server can negotiate TLS at this point. This stub always answers that encryption is
		/// not supported.
		/// </summary>
		static byte[] PreloginResponse()
		{
			// Options: VERSION (6 bytes), ENCRYPTION = NOT_SUP, INSTOPT = 0, MARS = 0; each header is token + offset + length (big-endian).
			byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
			byte[] tokens = { 0, 1, 2, 4 };
			var ms = new MemoryStream();
			int offset = tokens.Length * 5 + 1;
			for (int i = 0; i < tokens.Length; i++)
			{
				ms.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length });
				offset += values[i].Length;
			}
			ms.WriteByte(0xFF);
			foreach (byte[] v in values)
			{
				ms.Write(v);
			}
			return ms.ToArray();
		}

		/// <summary>
		/// Any login is accepted and no password is checked, unlike SQL Server, which rejects bad
		/// credentials.
		/// </summary>
		static void Login(byte[] message, TokenWriter w)
		{
			// LOGIN7: ibDatabase/cchDatabase at offset 68/70 (offset from the start of the message, length in characters).
			int ib = BitConverter.ToUInt16(message, 68), cch = BitConverter.ToUInt16(message, 70);
			string database = cch > 0 ? Encoding.Unicode.GetString(message, ib, cch * 2) : "master";
			w.EnvChange(1, database, "master");
			w.CollationChange();
			w.EnvChange(2, "us_english", "");
			w.LoginAck();
			w.EnvChange(4, PacketSize.ToString(CultureInfo.InvariantCulture), PacketSize.ToString(CultureInfo.InvariantCulture));
			w.Done(TokDone, 0, 0, 0);
		}

		void Batch(byte[] message, TokenWriter w)
		{
			var r = new TdsReader(message);
			r.SkipAllHeaders();
			Execute(r.Rest(), new List<RpcParam>(), w, false);
		}

		void Rpc(byte[] message, TokenWriter w)
		{
			var prms = new List<RpcParam>();
			try
			{
				var r = new TdsReader(message);
				r.SkipAllHeaders();
				int nameLength = r.U16();
				string proc = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "proc id") : r.Chars(nameLength);
				r.U16();
				while (!r.AtEnd)
				{
					prms.Add(r.Param());
				}
				// SQL Server runs any stored procedure by RPC. This stub answers every procedure
				// but sp_executesql with an error.
				if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || prms.Count == 0)
				{
					throw new NotSupportedException($"RPC {proc} is not supported by this stand-in (only sp_executesql)");
				}
			}
			catch (Exception e) when (e is NotSupportedException || e is EndOfStreamException)
			{
				w.Error(50000, e.Message);
				w.Done(TokDoneProc, DoneError, 0, 0);
				return;
			}
			bool ok = Execute(Convert.ToString(prms[0].Value), prms.GetRange(Math.Min(2, prms.Count), Math.Max(0, prms.Count - 2)), w, true);
			w.ReturnStatus(ok ? 0 : 1);
			for (int i = 2; ok && i < prms.Count; i++)
			{
				if (prms[i].IsOutput)
				{
					w.ReturnValue(i, prms[i].Name, prms[i].Type, prms[i].Value);
				}
			}
			w.Done(TokDoneProc, ok ? 0 : DoneError, 0, 0);
		}

		/// <summary>Runs the statements in order; in a batch the last DONE is final, in an RPC the caller ends with DONEPROC.</summary>
		bool Execute(string sql, List<RpcParam> prms, TokenWriter w, bool inProc)
		{
			List<string> statements = SqlText.Split(SqlText.Rewrite(sql ?? ""));
			int token = inProc ? TokDoneInProc : TokDone;
			for (int s = 0; s < statements.Count; s++)
			{
				int more = inProc || s < statements.Count - 1 ? DoneMore : 0;
				try
				{
					Match m = SqlText.Assignment.Match(statements[s]);
					// SQL Server assigns the variable inside the statement. Here the expression is
					// run alone as a select, and its scalar result, or DBNull when there is none,
					// is stored in the matching parameter.
					if (m.Success)
					{
						RpcParam target = prms.Find(p => string.Equals(p.Name, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
						if (target == null)
						{
							throw new InvalidOperationException($"Must declare the scalar variable \"{m.Groups[1].Value}\".");
						}
						using SqliteCommand cmd = Command("select " + m.Groups[2].Value, prms);
						target.Value = cmd.ExecuteScalar() ?? DBNull.Value;
						w.Done(token, more | DoneCount, CmdSelect, 1);
						continue;
					}
					using (SqliteCommand cmd = Command(statements[s], prms))
					using (SqliteDataReader reader = cmd.ExecuteReader())
					{
						if (reader.FieldCount > 0)
						{
							w.Done(token, more | DoneCount, CmdSelect, WriteResult(reader, w));
						}
						else
						{
							reader.Close();
							int affected = reader.RecordsAffected;
							string verb = statements[s].TrimStart().Split(' ', '\t', '\r', '\n')[0].ToLowerInvariant();
							int curCmd = verb == "insert" ? 0xC3 : verb == "delete" ? 0xC4 : verb == "update" ? 0xC5 : 0;
							w.Done(token, more | (affected >= 0 ? DoneCount : 0), curCmd, affected);
						}
					}
				}
				catch (Exception e) when (e is SqliteException || e is InvalidOperationException || e is FormatException)
				{
					// Every failure is reported as error number 50000, whereas SQL Server gives
					// each error its own number. The remaining statements are not run.
					w.Error(50000, e.Message);
					w.Done(token, (inProc ? DoneMore : 0) | DoneError, 0, 0);
					return false;
				}
			}
			if (statements.Count == 0 && !inProc)
			{
				w.Done(TokDone, 0, 0, 0);
			}
			return true;
		}

		SqliteCommand Command(string sql, List<RpcParam> prms)
		{
			var cmd = new SqliteCommand(sql, db);
			foreach (RpcParam p in prms)
			{
				cmd.Parameters.AddWithValue(p.Name.StartsWith('@') ? p.Name : "@" + p.Name, p.Value ?? DBNull.Value);
			}
			return cmd;
		}

		/// <summary>Writes COLMETADATA and the ROWs (buffered first, so the column types can follow the values); returns the row count.</summary>
		static int WriteResult(SqliteDataReader reader, TokenWriter w)
		{
			int n = reader.FieldCount;
			var declared = new string[n];
			var names = new string[n];
			for (int i = 0; i < n; i++)
			{
				declared[i] = reader.GetDataTypeName(i);
				names[i] = reader.GetName(i);
			}
			var rows = new List<object[]>();
			while (reader.Read())
			{
				var values = new object[n];
				reader.GetValues(values);
				rows.Add(values);
			}
			var types = new TdsType[n];
			for (int i = 0; i < n; i++)
			{
				types[i] = ColumnType(declared[i], rows, i);
			}
			w.ColMetadata(types, names);
			foreach (object[] row in rows)
			{
				w.Row(types, row);
			}
			return rows.Count;
		}

		/// <summary>int columns -> INTN(4) (INTN(8) if a value needs it), real -> FLTN(8), text -> NVARCHAR(max), blob -> VARBINARY(max);
		/// for expressions (no declared type) the values decide, and all-null columns are NVARCHAR(max).</summary>
		static TdsType ColumnType(string declared, List<object[]> rows, int column)
		{
			string d = (declared ?? "").ToUpperInvariant();
			bool allLong = true, allNumber = true, allBlob = true, wide = false;
			foreach (object[] row in rows)
			{
				object v = row[column];
				if (!(v is DBNull))
				{
					allLong &= v is long;
					allNumber &= v is long || v is double;
					allBlob &= v is byte[];
					wide |= v is long l && (l < int.MinValue || l > int.MaxValue);
				}
			}
			if (!d.Contains("CHAR") && !d.Contains("TEXT") && !d.Contains("CLOB"))
			{
				if (allLong && (d.Contains("INT") || HasValue(rows, column, v => v is long)))
				{
					return new TdsType(TdsType.IntN, wide ? 8 : 4);
				}
				if (allNumber && (d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB") || HasValue(rows, column, v => v is double)))
				{
					return new TdsType(TdsType.FltN, 8);
				}
				if (allBlob && HasValue(rows, column, v => v is byte[]))
				{
					return new TdsType(TdsType.BigVarBin, 0xFFFF);
				}
			}
			return new TdsType(TdsType.NVarChar, 0xFFFF);
		}

		static bool HasValue(List<object[]> rows, int column, Func<object, bool> test) => rows.Exists(r => !(r[column] is DBNull) && test(r[column]));
	}
}
