using Common.Enum;
using ServiceStack;
using StandardHelper.Enum;
using System;

namespace Service
{
	/// <summary>
	/// In the service's own namespace, so that the service's files take it before ServiceStack.LicenseType, which
	/// ServiceStack.Text brings as well.
	/// </summary>
	public enum LicenseType { Base }
}

namespace Common.Enum
{
	/// <summary>
	/// A shop logs in to its head office; the head office (Sede) does not.
	/// </summary>
	public enum ServerType { Negozio, Sede }
}

namespace Common.Model
{
	public class LicenseModel
	{
		public DateTime? Registration { get; set; }
		public DateTime? Expiration { get; set; }
		public bool IsDemo { get; set; }
		public bool IsUnlimited { get; set; }
		public bool CanMobile { get; set; }
		public global::Service.LicenseType LicenseType { get; set; }
		public int MaxCash { get; set; }
		public bool RetailEnabled { get; set; }
		public bool RestaurantEnabled { get; set; }
		public int MaxWaiterDevices { get; set; }
		public int MaxKitchenDevices { get; set; }
		public int MaxTableDevices { get; set; }
		public int MaxTotemDevices { get; set; }
	}

	/// <summary>
	/// The row of the ServerConfig table.
	/// </summary>
	public class ServerConfigModel
	{
		public ServerType ServerType { get; set; }
		public string AddressHO { get; set; }
	}
}

namespace Common.Model.Internal
{
	/// <summary>
	/// What the update checker reads of this service: where it is and which version.
	/// </summary>
	public class ServiceUpdateModel
	{
		public string Directory { get; set; }
		public CynerenAppType CynerenAppType { get; set; }
		public int Version { get; set; }
	}
}

namespace Common.Service.ServiceModel.Login.Response
{
	public class LoginResponse
	{
		public string Token { get; set; }
	}
}

namespace Common.Service.ServiceModel.Login.Request
{
	using Common.Service.ServiceModel.Login.Response;

	public class LoginRequest : IReturn<LoginResponse>
	{
		public LoginRequest(string userName, string password, string version, string pcName, string activationKey, ClientType clientType)
		{
			UserName = userName;
			Password = password;
			Version = version;
			PcName = pcName;
			ActivationKey = activationKey;
			ClientType = clientType;
		}

		public string UserName { get; set; }
		public string Password { get; set; }
		public string Version { get; set; }
		public string PcName { get; set; }
		public string ActivationKey { get; set; }
		public ClientType ClientType { get; set; }
	}
}
