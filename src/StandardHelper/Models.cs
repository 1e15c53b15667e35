using System;

namespace StandardHelper.Enum
{
	public enum CynerenAppType { Service }

	public enum ClientType { Server }
}

namespace StandardHelper.Models.Internal
{
	/// <summary>
	/// A message to the local clients joined to the service's pipe; Type names what Payload holds.
	/// </summary>
	public class CallbackMsg
	{
		public CallbackMsg(object payload)
		{
			Type = payload.GetType().Name;
			Payload = payload;
		}

		public string Type { get; set; }
		public object Payload { get; set; }
	}

	/// <summary>
	/// Tells the clients that the licence has expired, or when it expires and how many days are left; an unlimited licence never expires.
	/// </summary>
	public class LicenseExpirationInfo
	{
		public LicenseExpirationInfo(bool isExpired, bool isUnlimited, DateTime? expiration, int daysLeft)
		{
			IsExpired = isExpired;
			IsUnlimited = isUnlimited;
			Expiration = expiration;
			DaysLeft = daysLeft;
		}

		public bool IsExpired { get; set; }
		public bool IsUnlimited { get; set; }
		public DateTime? Expiration { get; set; }
		public int DaysLeft { get; set; }
	}
}
