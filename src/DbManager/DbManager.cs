using Common.Enum;
using Common.GlobalProperties;
using Common.Helper;
using Common.Model;
using DbManager.Interfaces;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DbManager
{
	/// <summary>
	/// The server's PostgreSQL database; Init gives the connection that every instance opens.
	/// </summary>
	public class DatabaseEntities : IDisposable
	{
		private static string _connectionString;
		private readonly NpgsqlConnection _connection;
		private readonly int _commandTimeout;

		public static void Init(string address, string user, string password, string dbName)
		{
			_connectionString = new NpgsqlConnectionStringBuilder { Host = address, Username = user, Password = password, Database = dbName }.ToString();
		}

		/// <param name="open">Opens the connection now rather than at the first command.</param>
		/// <param name="commandTimeout">Seconds a command may take.</param>
		public DatabaseEntities(bool open, int commandTimeout)
		{
			_connection = new NpgsqlConnection(_connectionString);
			_commandTimeout = commandTimeout;
			if (open)
				_connection.Open();
		}

		/// <summary>
		/// The rows of the ServerConfig table.
		/// </summary>
		public List<ServerConfigModel> ServerConfig
		{
			get
			{
				using (var command = Command("SELECT ServerType, AddressHO FROM ServerConfig ORDER BY ID"))
				using (var reader = command.ExecuteReader())
				{
					var rows = new List<ServerConfigModel>();
					while (reader.Read())
						rows.Add(new ServerConfigModel { ServerType = (ServerType)reader.GetInt32(0), AddressHO = reader.IsDBNull(1) ? null : reader.GetString(1) });
					return rows;
				}
			}
		}

		/// <summary>
		/// A command on this connection with the values as parameters @p0, @p1, ...
		/// </summary>
		public NpgsqlCommand Command(string sql, params object[] values)
		{
			if (GlobalProperty.Instance().LogDB)
				Logger.Info("SQL: " + sql);
			if (_connection.State != System.Data.ConnectionState.Open)
				_connection.Open();
			var command = new NpgsqlCommand(sql, _connection) { CommandTimeout = _commandTimeout };
			for (int i = 0; i < values.Length; i++)
				command.Parameters.AddWithValue("p" + i, values[i]);
			return command;
		}

		public void Dispose() => _connection.Dispose();
	}

	/// <summary>
	/// The database's operations at the service's start.
	/// </summary>
	public class DbManager : IDbOnStartup, IDbItems, IDbServerConfig
	{
		private const string DefaultCategory = "Default";

		public static void Instance(out IDbOnStartup onStartup, out IDbItems items, out IDbServerConfig serverConfig)
		{
			var db = new DbManager();
			onStartup = db;
			items = db;
			serverConfig = db;
		}

		/// <summary>
		/// Makes sure the default category row exists.
		/// </summary>
		public void SetCategory()
		{
			using (var db = new DatabaseEntities(true, 30))
			using (var command = db.Command("INSERT INTO Category (ID, Description) VALUES (@p0, @p1) ON CONFLICT (ID) DO NOTHING", 1, DefaultCategory))
				command.ExecuteNonQuery();
		}

		public ServerConfigModel GetServerConfig()
		{
			using (var db = new DatabaseEntities(true, 30))
				return db.ServerConfig.First();
		}
	}
}

namespace DbManager.Interfaces
{
	public interface IDbOnStartup
	{
		void SetCategory();
	}

	public interface IDbItems
	{
	}

	public interface IDbServerConfig
	{
		ServerConfigModel GetServerConfig();
	}
}

namespace DbManager.DbOperatons
{
	/// <summary>
	/// A licence as the licence server keeps it. Dates are ticks; the Txt members hold them as text.
	/// </summary>
	public class Dashbord
	{
		public string ActivationKey { get; set; }
		public string PcName { get; set; }
		public string IpAddress { get; set; }
		public long Registration { get; set; }
		public string RegistrationTxt { get; set; }
		public long? Expiration { get; set; }
		public string ExpirationTxt { get; set; }
		public long LastPing { get; set; }
		public bool Demo { get; set; }
		public bool IsUnlimited { get; set; }
		public bool Enabled { get; set; }
		public string License { get; set; }
		public string ClearLicense { get; set; }
		public string Description { get; set; }
		public string Command { get; set; }
		public bool? Mobile { get; set; }
		public int? LicenseType { get; set; }
		public int? MaxCash { get; set; }
		public bool? RetailEnabled { get; set; }
		public bool? RestaurantEnabled { get; set; }
		public int? MaxWaiterDevices { get; set; }
		public int? MaxKitchenDevices { get; set; }
		public int? MaxTableDevices { get; set; }
		public int? MaxTotemDevices { get; set; }
	}
}
