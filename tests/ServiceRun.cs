using Common.GlobalProperties;
using Npgsql;
using ServiceStack.Text;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The services share the database, the pipe's name and the update-checker file: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// The built Service.exe started under mono-service, as a user starts it, from its own copy of the program folder,
	/// with its own registry folder and its own licence server stand-in.
	/// </summary>
	public sealed class ServiceRun : IDisposable
	{
		private static readonly string Built = AppContext.BaseDirectory;
		public readonly string Root = Path.Combine(Path.GetTempPath(), "dravaria-" + Guid.NewGuid().ToString("N"));
		public string Folder => Path.Combine(Root, "prog");
		public string Registry => Path.Combine(Root, "registry");
		public string LogText => File.Exists(Folder + "/Service.log") ? File.ReadAllText(Folder + "/Service.log") : "";
		public readonly StandIn Licence = new StandIn("licence");
		public Process Process;

		public ServiceRun()
		{
			Directory.CreateDirectory(Folder);
			foreach (string file in Directory.GetFiles(Built, "*.dll").Concat(Directory.GetFiles(Built, "Service.exe*")))
				File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
			var config = XDocument.Load(Folder + "/Service.exe.config");
			config.Descendants("add").Single(a => (string)a.Attribute("key") == "LicenseApiUrl").SetAttributeValue("value", $"http://localhost:{Licence.Port}/api/");
			config.Save(Folder + "/Service.exe.config");
		}

		public void Start()
		{
			var start = new ProcessStartInfo("mono-service", $"--no-daemon -l:{Root}/lock{Guid.NewGuid():N} Service.exe") { WorkingDirectory = Folder, UseShellExecute = false };
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
			Process = Process.Start(start);
			WaitFor(() => LogText.Contains("Start function: ScheduledExecutionManager"), 60, "the service's start");
		}

		/// <summary>
		/// SIGTERM, as the service manager stops it.
		/// </summary>
		public void Terminate() => Process.Start("kill", "-TERM " + Process.Id).WaitForExit();

		public void Kill()
		{
			try { Process?.Kill(); Process?.WaitForExit(); } catch (InvalidOperationException) { }
		}

		public void Dispose()
		{
			Kill();
			Licence.Dispose();
			Directory.Delete(Root, true);
		}

		/// <summary>
		/// No error logged but ServiceStack's own licence check, which stays in force.
		/// </summary>
		public void AssertNoOtherError() => Assert.DoesNotContain(LogText.Split('\n'), line => line.Contains(" ERROR ") && !line.Contains("ServiceStack.LicenseException"));

		public static void WaitFor(Func<bool> condition, int seconds, string what)
		{
			var until = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				Assert.True(DateTime.Now < until, "Timed out waiting for " + what);
				Thread.Sleep(250);
			}
		}

		public static int Sql(string sql, params object[] values)
		{
			using (var connection = new NpgsqlConnection($"Host=localhost;Username={GlobalStaticMethods.UserDb};Password={GlobalStaticMethods.PswDb};Database={GlobalStaticMethods.DefaultDbName}"))
			{
				connection.Open();
				using (var command = new NpgsqlCommand(sql, connection))
				{
					for (int i = 0; i < values.Length; i++)
						command.Parameters.AddWithValue("p" + i, values[i]);
					return Convert.ToInt32(command.ExecuteScalar() ?? 0);
				}
			}
		}
	}

	/// <summary>
	/// A stand-in of stubs/standins.py on a free port of this machine, with what it printed.
	/// </summary>
	public sealed class StandIn : IDisposable
	{
		private readonly Process _process;
		private readonly StringBuilder _output = new StringBuilder();
		public readonly int Port;

		public StandIn(string mode, params string[] args)
		{
			Port = FreePort();
			string script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/standins.py"));
			var start = new ProcessStartInfo("python3", $"{script} {mode} {Port} " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
			_process = Process.Start(start);
			_process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
			_process.BeginOutputReadLine();
			ServiceRun.WaitFor(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch (SocketException) { return false; } }, 10, "the stand-in");
		}

		public string Output { get { lock (_output) return _output.ToString(); } }

		/// <summary>
		/// The body of the first request it got on a path that ends with the one given.
		/// </summary>
		public JsonObject Request(string path)
		{
			ServiceRun.WaitFor(() => Output.Contains(path + " "), 60, path);
			string line = Output.Split('\n').First(l => l.Contains(path + " "));
			return JsonObject.Parse(line.Substring(line.IndexOf(' ') + 1));
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void Dispose() => _process.Kill();
	}
}
