using Common.Enum;
using Common.Model;
using ServiceStack;

namespace Common.GlobalProperties
{
	public class GlobalProperty
	{
		private static readonly GlobalProperty _instance = new GlobalProperty();
		public static GlobalProperty Instance() => _instance;

		public string GroupIDForAutomaticExecution { get; set; }
		/// <summary>
		/// When set, DatabaseEntities logs the SQL it runs.
		/// </summary>
		public bool LogDB { get; set; }
	}

	public class GlobalServerProperty
	{
		private static readonly GlobalServerProperty _instance = new GlobalServerProperty();
		public static GlobalServerProperty Instance() => _instance;

		public string ActivationKey { get; set; }
		public bool ValidateCustInvoice { get; set; }
		public string ServerBasePath { get; set; }
		public int ServerVersion { get; set; }
		public string ImagesFolder { get; set; }
		public string ItemsImageFolder { get; set; }
		public string ItemsCategoryImageFolder { get; set; }
		public string CashCategoryImageFolder { get; set; }
		public string ServerAddress { get; set; }
		public ServerType ServerType { get; set; }
		public LicenseModel LicenseModel { get; set; }
		/// <summary>
		/// A shop's client to its head office, and the token of its login.
		/// </summary>
		public JsonServiceClient Client { get; set; }
		public string Token { get; set; }
	}

	/// <summary>
	/// The server's database and the role that opens it; the setup step makes both with these names.
	/// </summary>
	public static class GlobalStaticMethods
	{
		public const string DefaultDbName = "dravaria";
		public const string UserDb = "dravaria";
		public const string PswDb = "dravaria";
		public static string ServerDbName { get; set; } = DefaultDbName;

		public static string DbNameOrDefault(string name) => string.IsNullOrWhiteSpace(name) ? DefaultDbName : name.Trim();
	}
}
