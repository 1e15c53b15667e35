using ServiceStack;

namespace Service
{
	/// <summary>
	/// The service's HTTP host, on ComunicationPort.
	/// </summary>
	public class AppHost : AppHostHttpListenerBase
	{
		public AppHost() : base("DravaRia", typeof(AppHost).Assembly)
		{
		}
	}
}
