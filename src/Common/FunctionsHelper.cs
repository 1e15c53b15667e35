using Common.Helper;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Common.FunctionsHelper
{
	/// <summary>
	/// A function of the server, made with no arguments, started and stopped by the service.
	/// </summary>
	public abstract class ServerFunction
	{
		public virtual void Start()
		{
		}

		public virtual void Stop()
		{
			Logger.Info("Stop function: " + GetType().Name);
		}
	}

	public static class FunctionHelper
	{
		/// <summary>
		/// The server end of the named pipe that the local clients join; made once.
		/// </summary>
		public class Pipe
		{
			public const string Name = "DravaRia";
			private static readonly object _lock = new object();
			private static Pipe _instance;

			/// <summary>
			/// The joined clients, one writer each.
			/// </summary>
			public List<StreamWriter> Clients { get; } = new List<StreamWriter>();

			public static Pipe Instance()
			{
				lock (_lock)
				{
					if (_instance == null)
					{
						_instance = new Pipe();
						new Thread(_instance.accept) { IsBackground = true }.Start();
					}
					return _instance;
				}
			}

			private void accept()
			{
				while (true)
				{
					try
					{
						var server = new NamedPipeServerStream(Name, PipeDirection.Out, NamedPipeServerStream.MaxAllowedServerInstances);
						server.WaitForConnection();
						lock (Clients)
							Clients.Add(new StreamWriter(server) { AutoFlush = true });
					}
					catch (IOException ex)
					{
						Logger.Error(ex);
						Thread.Sleep(1000);
					}
				}
			}
		}
	}
}
