// Stand-in for ServiceStack's host and client (ServiceStack, ServiceStack.Client, ServiceStack.Interfaces), which no
// package registry here serves: only the members that the service calls, over HttpListener and WebClient.
using ServiceStack.Text;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace ServiceStack
{
	/// <summary>
	/// A request whose answer is a TResponse.
	/// </summary>
	public interface IReturn<TResponse>
	{
	}

	/// <summary>
	/// Posts a request as JSON to BaseUri + "json/reply/" + its type's name and reads the answer; a failed status throws WebException.
	/// </summary>
	public class JsonServiceClient
	{
		public JsonServiceClient(string baseUri)
		{
			BaseUri = baseUri.EndsWith("/") ? baseUri : baseUri + "/";
		}

		public string BaseUri { get; }

		public TResponse Post<TResponse>(IReturn<TResponse> request)
		{
			using (var web = new WebClient())
			{
				web.Headers[HttpRequestHeader.ContentType] = "application/json";
				string body = web.UploadString(BaseUri + "json/reply/" + request.GetType().Name, JsonSerializer.SerializeToString(request, request.GetType()));
				return JsonSerializer.DeserializeFromString<TResponse>(body);
			}
		}
	}

	public abstract class ServiceStackHost
	{
		public virtual ServiceStackHost Init() => this;

		public abstract ServiceStackHost Start(string urlBase);

		public abstract void Stop();
	}

	/// <summary>
	/// Listens on the url given to Start. The services would be found in the assemblies given; this program holds none,
	/// so each request is answered 404.
	/// </summary>
	public abstract class AppHostHttpListenerBase : ServiceStackHost
	{
		private HttpListener _listener;

		protected AppHostHttpListenerBase(string serviceName, params Assembly[] assembliesWithServices)
		{
		}

		public override ServiceStackHost Start(string urlBase)
		{
			_listener = new HttpListener();
			_listener.Prefixes.Add(urlBase);
			_listener.Start();
			Task.Run(() =>
			{
				while (_listener.IsListening)
				{
					HttpListenerContext context = _listener.GetContext();
					context.Response.StatusCode = 404;
					context.Response.Close();
				}
			});
			return this;
		}

		public override void Stop() => _listener?.Close();
	}
}
