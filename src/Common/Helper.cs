using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;

namespace Common.Helper
{
	/// <summary>
	/// Writes one line an entry, with time and level, to Service.log in the program's folder and to the console.
	/// </summary>
	public static class Logger
	{
		private static readonly object _lock = new object();

		public static void Error(Exception ex) => write("ERROR", ex.ToString().Replace(Environment.NewLine, " | "));
		public static void Error(string message) => write("ERROR", message);
		public static void Info(string message) => write("INFO", message);
		public static void Warning(string message) => write("WARNING", message);

		private static void write(string level, string message)
		{
			string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
			lock (_lock)
			{
				Console.WriteLine(line);
				File.AppendAllText(FolderHelper.Current.Path + "/Service.log", line + Environment.NewLine);
			}
		}
	}

	/// <summary>
	/// The program's folder.
	/// </summary>
	public class FolderHelper
	{
		public static FolderHelper Current { get; } = new FolderHelper();
		public string Path { get; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
	}

	/// <summary>
	/// Called once when the service is made. Nothing in the service's files tells what more it sets up.
	/// </summary>
	public static class ZZZHelper
	{
		public static void InitZZZ()
		{
		}
	}

	public static class MailHelper
	{
		public static string ServerSMTP { get; set; }
		public static int ServerPortSMTP { get; set; }
		public static string Mail { get; set; }
		public static string Password { get; set; }
		public static string MailLog { get; set; }
		public static string PasswordLog { get; set; }
		internal static SmtpClient Smtp { get; private set; }
		internal static SmtpClient SmtpLog { get; private set; }

		/// <summary>
		/// Sets up the SMTP clients of the shop's mail and of the log mail; nothing is sent.
		/// </summary>
		public static void Init()
		{
			Smtp = new SmtpClient(ServerSMTP, ServerPortSMTP) { EnableSsl = true, Credentials = new NetworkCredential(Mail, Password) };
			SmtpLog = new SmtpClient(ServerSMTP, ServerPortSMTP) { EnableSsl = true, Credentials = new NetworkCredential(MailLog, PasswordLog) };
		}
	}

	public static class DeviceHelper
	{
		/// <summary>
		/// This machine's activation key: the same on every run, made from the word and the machine's name.
		/// </summary>
		public static string GetKey(string word)
		{
			using (var sha = SHA256.Create())
			{
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(word + "|" + Environment.MachineName.ToUpperInvariant()));
				return BitConverter.ToString(hash, 0, 16).Replace("-", "");
			}
		}
	}

	/// <summary>
	/// AES-256 with keys drawn from the password by PBKDF2; an HMAC-SHA256 over salt, IV and text tells whether the
	/// text was made with the password.
	/// </summary>
	public static class AesHelper
	{
		private const int SaltSize = 16, IvSize = 16, MacSize = 32;

		public static string SimpleEncryptWithPassword(string text, string password)
		{
			byte[] salt = new byte[SaltSize];
			using (var random = RandomNumberGenerator.Create())
				random.GetBytes(salt);
			using (var aes = Aes.Create())
			{
				keys(password, salt, out byte[] cryptKey, out byte[] authKey);
				aes.Key = cryptKey;
				aes.GenerateIV();
				byte[] plain = Encoding.UTF8.GetBytes(text);
				byte[] cipher;
				using (var encryptor = aes.CreateEncryptor())
					cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
				byte[] body = salt.Concat(aes.IV).Concat(cipher).ToArray();
				using (var hmac = new HMACSHA256(authKey))
					return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
			}
		}

		/// <summary>
		/// The text, or null when it was not made with this password.
		/// </summary>
		public static string SimpleDecryptWithPassword(string text, string password)
		{
			byte[] all;
			try
			{
				all = Convert.FromBase64String(text ?? "");
			}
			catch (FormatException)
			{
				return null;
			}
			if (all.Length < SaltSize + IvSize + MacSize)
				return null;
			byte[] body = all.Take(all.Length - MacSize).ToArray();
			keys(password, body.Take(SaltSize).ToArray(), out byte[] cryptKey, out byte[] authKey);
			using (var hmac = new HMACSHA256(authKey))
				if (!hmac.ComputeHash(body).SequenceEqual(all.Skip(body.Length)))
					return null;
			using (var aes = Aes.Create())
			using (var decryptor = aes.CreateDecryptor(cryptKey, body.Skip(SaltSize).Take(IvSize).ToArray()))
				return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, SaltSize + IvSize, body.Length - SaltSize - IvSize));
		}

		private static void keys(string password, byte[] salt, out byte[] cryptKey, out byte[] authKey)
		{
			using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 10000))
			{
				cryptKey = pbkdf2.GetBytes(32);
				authKey = pbkdf2.GetBytes(32);
			}
		}
	}

	/// <summary>
	/// The SQLite file AppContext.BaseDirectory + name, as getLicence looks for it. Values go in as parameters.
	/// </summary>
	public class SqlLiteHelper
	{
		private readonly string _path;

		public SqlLiteHelper(string name)
		{
			_path = AppContext.BaseDirectory + name;
		}

		private SqliteConnection open()
		{
			var connection = new SqliteConnection("Data Source=" + _path);
			connection.Open();
			return connection;
		}

		public void Create() => open().Dispose();

		public int ExecuteNonQuery(string sql, params string[] values)
		{
			using (var connection = open())
			using (var command = new SqliteCommand(sql, connection))
			{
				for (int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@p" + i, values[i]);
				return command.ExecuteNonQuery();
			}
		}

		public int Insert(string table, Dictionary<string, string> values) =>
			ExecuteNonQuery($"INSERT INTO {table} ({string.Join(", ", values.Keys)}) VALUES ({string.Join(", ", values.Keys.Select((k, i) => "@p" + i))})", values.Values.ToArray());

		public int Update(string table, Dictionary<string, string> values, string where) =>
			ExecuteNonQuery($"UPDATE {table} SET {string.Join(", ", values.Keys.Select((k, i) => k + " = @p" + i))} WHERE {where}", values.Values.ToArray());

		/// <summary>
		/// The rows of the query, with the primary key of its table set so that Rows.Find works.
		/// </summary>
		public DataTable GetDataTable(string sql)
		{
			using (var connection = open())
			using (var command = new SqliteCommand(sql, connection))
			using (var reader = command.ExecuteReader())
			{
				DataTable schema = reader.GetSchemaTable();
				var table = new DataTable();
				table.Load(reader);
				table.PrimaryKey = schema.Rows.Cast<DataRow>().Where(r => r["IsKey"] as bool? == true)
					.Select(r => table.Columns[(string)r["ColumnName"]]).ToArray();
				return table;
			}
		}
	}
}
