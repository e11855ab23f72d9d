// A stand-in for SQL Server, so that Run.bat can be run and tested where no SQL Server is to be had.
// "SqlServer [PORT]" listens on 127.0.0.1 (port 1433 by default) and speaks just enough TDS for
// Microsoft.Data.SqlClient with Encrypt=false. Each batch goes to SQLite, one file <database>.db per
// database named at login, in the working folder; any login is accepted. A line PRINT '<text>' comes
// back as a message and a line SET <option> ON|OFF changes nothing.
// "SqlServer sqlcmd -S server -U user -P password -d database -i file" is the client behind the
// stand-in stubs/sqlcmd.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
	internal static class Program
	{
		private static readonly Regex batchSeparator = new Regex(@"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
		private static readonly Regex print = new Regex(@"^\s*PRINT\s+N?'(.*)'\s*;?\s*$", RegexOptions.IgnoreCase);
		private static readonly Regex set = new Regex(@"^\s*SET\s+\w+\s+(ON|OFF)\s*;?\s*$", RegexOptions.IgnoreCase);

		// PRELOGIN answer: VERSION at offset 11, ENCRYPTION at offset 17 holding 0x02 (not supported).
		private static readonly byte[] preloginAnswer = { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x10, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02 };

		private static int Main(string[] args)
		{
			if (args.Length > 0 && args[0] == "sqlcmd")
			{
				return RunSqlCmd(args);
			}
			var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
			listener.Start();
			Console.WriteLine("Listening on " + listener.LocalEndpoint);
			while (true)
			{
				var client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)).Start();
			}
		}

		private static void Serve(TcpClient client)
		{
			SqliteConnection database = null;
			try
			{
				var stream = client.GetStream();
				while (true)
				{
					byte type;
					var body = ReadMessage(stream, out type);
					var answer = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
					if (type == 0x12)
					{
						answer.Write(preloginAnswer);
					}
					else if (type == 0x10)
					{
						var name = Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, 68), BitConverter.ToUInt16(body, 70) * 2);
						database = new SqliteConnection("Data Source=" + name + ".db");
						database.Open();
						var loginAck = Token(data =>
						{
							data.Write((byte)1);
							data.Write(new byte[] { 0x74, 0x00, 0x00, 0x04, 9 });
							data.Write(Encoding.Unicode.GetBytes("SqlServer"));
							data.Write(new byte[] { 1, 0, 0, 0 });
						});
						answer.Write((byte)0xAD);
						answer.Write(loginAck);
						Done(answer, 0);
					}
					else
					{
						var headers = BitConverter.ToInt32(body, 0);
						RunBatch(database, Encoding.Unicode.GetString(body, headers, body.Length - headers), answer);
					}
					Send(stream, ((MemoryStream)answer.BaseStream).ToArray());
				}
			}
			catch (IOException)
			{
				// The client has gone.
			}
			finally
			{
				database?.Dispose();
				client.Dispose();
			}
		}

		private static void RunBatch(SqliteConnection database, string batch, BinaryWriter answer)
		{
			var sql = new StringBuilder();
			foreach (var line in batch.Split('\n'))
			{
				var printed = print.Match(line);
				// The SQL before a PRINT runs first, so messages keep their place.
				if (printed.Success && !Run(database, sql, answer))
				{
					return;
				}
				if (printed.Success)
				{
					Message(answer, 0xAB, 0, 0, printed.Groups[1].Value.Replace("''", "'"));
				}
				else if (!set.IsMatch(line))
				{
					sql.AppendLine(line);
				}
			}
			if (Run(database, sql, answer))
			{
				Done(answer, 0);
			}
		}

		// Runs the SQL gathered so far on SQLite; an error ends the batch.
		private static bool Run(SqliteConnection database, StringBuilder sql, BinaryWriter answer)
		{
			try
			{
				if (sql.ToString().Trim().Length > 0)
				{
					using (var command = new SqliteCommand(sql.ToString(), database))
					{
						command.ExecuteNonQuery();
					}
				}
				sql.Clear();
				return true;
			}
			catch (SqliteException e)
			{
				Message(answer, 0xAA, e.SqliteErrorCode, 16, e.Message);
				Done(answer, 0x02);
				return false;
			}
		}

		private static byte[] Token(Action<BinaryWriter> write)
		{
			var data = new MemoryStream();
			write(new BinaryWriter(data, Encoding.Unicode));
			var token = new BinaryWriter(new MemoryStream());
			token.Write((ushort)data.Length);
			token.Write(data.ToArray());
			return ((MemoryStream)token.BaseStream).ToArray();
		}

		// An INFO (0xAB) or ERROR (0xAA) token.
		private static void Message(BinaryWriter answer, byte token, int number, byte level, string text)
		{
			answer.Write(token);
			answer.Write(Token(data =>
			{
				data.Write(number);
				data.Write((byte)1);
				data.Write(level);
				data.Write((ushort)text.Length);
				data.Write(Encoding.Unicode.GetBytes(text));
				data.Write((short)0);
				data.Write(1);
			}));
		}

		private static void Done(BinaryWriter answer, ushort status)
		{
			answer.Write((byte)0xFD);
			answer.Write(status);
			answer.Write((ushort)0);
			answer.Write(0L);
		}

		private static byte[] ReadMessage(Stream stream, out byte type)
		{
			var body = new MemoryStream();
			var header = new byte[8];
			do
			{
				stream.ReadExactly(header);
				var data = new byte[(header[2] << 8 | header[3]) - 8];
				stream.ReadExactly(data);
				body.Write(data);
			}
			while ((header[1] & 0x01) == 0);
			type = header[0];
			return body.ToArray();
		}

		// Sends a reply in packets of at most 4096 bytes, the last one marked.
		private static void Send(Stream stream, byte[] body)
		{
			var offset = 0;
			do
			{
				var length = Math.Min(4088, body.Length - offset);
				var last = offset + length == body.Length;
				stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
				stream.Write(body, offset, length);
				offset += length;
			}
			while (offset < body.Length);
		}

		// Runs the -i file batch by batch and writes each message and error to standard output.
		private static int RunSqlCmd(string[] args)
		{
			var options = new Dictionary<string, string>();
			for (var i = 1; i + 1 < args.Length; i += 2)
			{
				options[args[i]] = args[i + 1];
			}
			var builder = new SqlConnectionStringBuilder
			              {
			              	DataSource = options["-S"],
			              	UserID = options["-U"],
			              	Password = options["-P"],
			              	InitialCatalog = options["-d"],
			              	Encrypt = false
			              };
			using (var connection = new SqlConnection(builder.ConnectionString))
			{
				connection.InfoMessage += (sender, e) => Console.WriteLine(e.Message);
				connection.Open();
				foreach (var batch in batchSeparator.Split(File.ReadAllText(options["-i"])))
				{
					try
					{
						if (batch.Trim().Length > 0)
						{
							new SqlCommand(batch, connection).ExecuteNonQuery();
						}
					}
					catch (SqlException e)
					{
						Console.WriteLine(e.Message);
					}
				}
			}
			return 0;
		}
	}
}
