using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
	public class HeadOfficeTests
	{
		[Fact]
		public void ShopLogsInToItsHeadOffice()
		{
			using (var headOffice = new StandIn("headoffice", "ServerBo", "<HO_SERVER_PASSWORD>"))
				asShop("localhost:" + headOffice.Port, run =>
				{
					var login = headOffice.Request("/json/reply/LoginRequest");
					Assert.Equal("ServerBo", login["UserName"]);
					Assert.Equal("Server", login["ClientType"]);
					Assert.Equal("44", login["Version"]);
					// After the 200 answer with a token, the one-second pause lets any error that
					// follows the login reach the log before the check.
					ServiceRun.WaitFor(() => headOffice.Output.Contains("-> 200 {'Token'"), 10, "the token");
					Thread.Sleep(1000);
					run.AssertNoOtherError();
				});
		}

		[Fact]
		public void ShopLogsInOnceItsHeadOfficeAnswers()
		{
			using (var headOffice = new StandIn("headoffice", "ServerBo", "<HO_SERVER_PASSWORD>"))
				asShop("localhost:" + StandIn.FreePort(), run =>
				{
					ServiceRun.WaitFor(() => run.LogText.Contains("ERROR System.Net.WebException"), 10, "the failed login");
					// The address is corrected while the service runs, and the next wait allows 45
					// s for the following round to log in.
					ServiceRun.Sql("UPDATE ServerConfig SET AddressHO = @p0", "localhost:" + headOffice.Port);
					ServiceRun.WaitFor(() => headOffice.Output.Contains("-> 200 {'Token'"), 45, "the token on the next round");
				});
		}

		[Fact]
		public void ShopWithoutHeadOfficeAddressLogsIt()
		{
			asShop(null, run => ServiceRun.WaitFor(() => run.LogText.Contains("ERROR Address HO not set"), 10, "the missing address"));
		}

		private static void asShop(string addressHO, System.Action<ServiceRun> check)
		{
			// Npgsql needs DBNull.Value rather than null to send SQL NULL.
			ServiceRun.Sql("UPDATE ServerConfig SET ServerType = 0, AddressHO = @p0", (object)addressHO ?? System.DBNull.Value);
			try
			{
				using (var run = new ServiceRun())
				{
					run.Start();
					check(run);
				}
			}
			finally
			{
				ServiceRun.Sql("UPDATE ServerConfig SET ServerType = 1, AddressHO = NULL");
			}
		}
	}
}
