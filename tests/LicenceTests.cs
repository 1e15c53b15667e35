using Common.FunctionsHelper;
using Common.Helper;
using Microsoft.Data.Sqlite;
using Service;
using ServiceStack.Text;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
	public class LicenceTests
	{
		/// <summary>
		/// MONO_REGISTRY_PATH points the service's registry at run.Registry, and the LocalMachine
		/// key's values end up in this values.xml.
		/// </summary>
		private static string registryPath(ServiceRun run) => Path.Combine(run.Registry, "LocalMachine/software/quarerex/values.xml");

		/// <summary>
		/// Exp holds the expiration as ticks in the text of its value element.
		/// </summary>
		private static long registryExpiration(ServiceRun run) =>
			long.Parse(XDocument.Load(registryPath(run)).Descendants("value").Single(v => (string)v.Attribute("name") == "Exp").Value);

		/// <summary>
		/// The registry's trial, as the service's first start writes it, with the given expiration.
		/// </summary>
		private static void trial(ServiceRun run, DateTime expiration)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(registryPath(run)));
			// Both values are written as ticks in string entries, and Reg is set to now.
			new XElement("values", new XElement("value", new XAttribute("name", "Exp"), new XAttribute("type", "string"), expiration.Ticks),
				new XElement("value", new XAttribute("name", "Reg"), new XAttribute("type", "string"), DateTime.Now.Ticks)).Save(registryPath(run));
		}

		/// <summary>
		/// The first licence message that a client joined to the service's pipe gets: one that joins after the first
		/// round's message waits for the next round, 60 s later.
		/// </summary>
		private static JsonObject expirationMessage()
		{
			using (var client = new NamedPipeClientStream(".", FunctionHelper.Pipe.Name, PipeDirection.In))
			{
				client.Connect(30000);
				// ReadLine runs on a task so that a silent pipe fails the test once the wait runs
				// out, instead of blocking it.
				var line = Task.Run(() => new StreamReader(client).ReadLine());
				Assert.True(line.Wait(90000), "no message on the pipe");
				var message = JsonObject.Parse(line.Result);
				Assert.Equal("LicenseExpirationInfo", message["Type"]);
				return message.Object("Payload");
			}
		}

		[Fact]
		public void FirstStartRegistersTheRegistryTrial()
		{
			using (var run = new ServiceRun())
			{
				run.Start();
				var registra = run.Licence.Request("/api/licenza/registra");
				string output = run.Licence.Output;
				Assert.True(output.IndexOf("/api/licenza/leggi ") < output.IndexOf("/api/licenza/registra "), output);
				long expiration = registryExpiration(run);
				// The trial lasts 60 days, and the 59.9-day floor allows for the time between the
				// service writing it and this check.
				Assert.InRange(new DateTime(expiration), DateTime.Now.AddDays(59.9), DateTime.Now.AddDays(60));
				Assert.Equal("true", registra["Demo"]);
				// JsonObject gives values as text, so ticks and booleans are compared as strings.
				Assert.Equal(expiration.ToString(), registra["Expiration"]);
				var clearLicense = JsonObject.Parse(registra["ClearLicense"]);
				Assert.Equal("true", clearLicense["IsDemo"]);
				// ClearLicense's Expiration is read back as UTC, and ToLocalTime brings it back to
				// the registry's local ticks, to within 1 ms.
				Assert.Equal(new DateTime(expiration), clearLicense.Get<DateTime>("Expiration").ToLocalTime(), TimeSpan.FromMilliseconds(1));
			}
		}

		[Fact]
		public void ExpiredTrialTellsTheClients()
		{
			using (var run = new ServiceRun())
			{
				// An expiration one day in the past makes the first message report IsExpired.
				trial(run, DateTime.Now.AddDays(-1));
				run.Start();
				Assert.Equal("true", expirationMessage()["IsExpired"]);
			}
		}

		[Fact]
		public void TrialWithFewDaysLeftTellsTheClients()
		{
			using (var run = new ServiceRun())
			{
				DateTime expiration = DateTime.Now.AddDays(10);
				trial(run, expiration);
				run.Start();
				var message = expirationMessage();
				Assert.Equal("false", message["IsExpired"]);
				// Ten days ahead, less the seconds until the service checks, leaves 9 whole days.
				Assert.Equal("9", message["DaysLeft"]);
				Assert.Equal(expiration, message.Get<DateTime>("Expiration").ToLocalTime(), TimeSpan.FromMilliseconds(1));
			}
		}

		[Fact]
		public void ClockTurnedBackEndsTheTrial()
		{
			using (var run = new ServiceRun())
			{
				// SqlLiteHelper's file is AppContext.BaseDirectory + name, and Mono gives that folder without its last slash.
				using (var connection = new SqliteConnection("Data Source=" + run.Folder + "ServerParam.db"))
				{
					connection.Open();
					// A LastTick one day ahead of now makes the current clock look turned back
					// since the last run.
					new SqliteCommand("CREATE TABLE InternalServerDump(ID TEXT PRIMARY KEY, Value TEXT NOT NULL); INSERT INTO InternalServerDump VALUES ('LastTick', @tick)", connection)
					{ Parameters = { new SqliteParameter("@tick", DateTime.Now.AddDays(1).Ticks.ToString()) } }.ExecuteNonQuery();
				}
				run.Start();
				Assert.Equal("true", expirationMessage()["IsExpired"]);
				Assert.Contains("WARNING License not valid.", run.LogText);
				run.AssertNoOtherError();
			}
		}

		[Fact]
		public void LicenceFileOfAnotherMachineFallsBackToTheTrial()
		{
			using (var run = new ServiceRun())
			{
				Directory.CreateDirectory(run.Folder + "/License");
				// SimpleDecryptWithPassword returns null for text made with a different password,
				// so the service cannot read this file.
				File.WriteAllText(run.Folder + "/License/License.lnerp", AesHelper.SimpleEncryptWithPassword("{\"IsUnlimited\":true,\"IsDemo\":false}", "another machine's key"));
				run.Start();
				var registra = run.Licence.Request("/api/licenza/registra");
				Assert.Contains("WARNING License not valid.", run.LogText);
				Assert.Equal("true", registra["Demo"]);
				// The fallback is the registry trial, not the file's unlimited licence.
				Assert.Equal("false", registra["IsUnlimited"]);
				Assert.Equal(registryExpiration(run).ToString(), registra["Expiration"]);
				run.AssertNoOtherError();
			}
		}

		[Fact]
		public void LicenceServerClientErrors()
		{
			// A blank URL is refused with ArgumentException before any request is made.
			Assert.Throws<ArgumentException>(() => LicenzeHttps.Leggi(" ", "key", "pc"));
			int port = StandIn.FreePort();
			var listener = new HttpListener { Prefixes = { $"http://localhost:{port}/" } };
			listener.Start();
			Task.Run(() =>
			{
				while (listener.IsListening)
				{
					var context = listener.GetContext();
					// Paths under /failing/ answer 500 and others answer 200, and each body is
					// plain text that is not JSON.
					context.Response.StatusCode = context.Request.Url.AbsolutePath.StartsWith("/failing/") ? 500 : 200;
					context.Response.ContentType = "text/plain";
					context.Response.Close(Encoding.UTF8.GetBytes("not JSON"), false);
				}
			});
			try
			{
				// A 500 surfaces as a WebException, and a 200 with a non-JSON body as an
				// InvalidDataException.
				Assert.Throws<WebException>(() => LicenzeHttps.Leggi($"http://localhost:{port}/failing/", "key", "pc"));
				Assert.Throws<InvalidDataException>(() => LicenzeHttps.Leggi($"http://localhost:{port}/text/", "key", "pc"));
			}
			finally
			{
				listener.Close();
			}
			using (var licence = new StandIn("licence"))
				Assert.Null(LicenzeHttps.Leggi($"http://localhost:{licence.Port}/api", "key", "pc"));
		}
	}
}
