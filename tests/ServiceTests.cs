/*
 * Integration tests that start the service through ServiceRun and check its log, an update config
 * file, image folders and the database. One test expects a start line and, after Terminate, a stop
 * line for each listed function; the other clears Category, starts twice with Kill between, and
 * expects one Default row.
 */
using ServiceStack.Text;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
	public class ServiceTests
	{
		/// <summary>
		/// A function missing from this list is checked for neither start nor stop lines.
		/// </summary>
		private static readonly string[] Functions = { "PromotionManager", "ItemsManager", "OrdersManager", "CeDiManager", "DocumentManager", "SellManager",
			"PaymentsManager", "AccountingManager", "BalanceManager", "InvoiceManager", "ScheduledExecutionManager" };

		[Fact]
		public void StartsEveryFunctionAndStopsThroughOnStop()
		{
			using (var run = new ServiceRun())
			{
				run.Start();
				Assert.All(Functions, f => Assert.Contains("Start function: " + f, run.LogText));
				Assert.Contains("Server database: dravaria", run.LogText);
				Assert.Contains("ServiceStack.LicenseException", run.LogText);
				var update = JsonObject.Parse(File.ReadAllText("/:/Cyneren/CynerenUpdateChecker/Service.cynerenCfg"));
				Assert.Equal(run.Folder, update["Directory"]);
				Assert.Equal("44", update["Version"]);
				Assert.All(new[] { "Images", "Images/Items", "Images/ItemsCategories", "Images/CashCategories" }, d => Assert.True(Directory.Exists(Path.Combine(run.Folder, d)), d));

				run.Terminate();
				// WaitForExit takes milliseconds, so the service gets ninety seconds to end before
				// stop lines are read.
				Assert.True(run.Process.WaitForExit(90000), "the service did not end");
				Assert.All(Functions, f => Assert.Contains("Stop function: " + f, run.LogText));
			}
		}

		[Fact]
		public void DefaultCategoryRowIsMadeOnce()
		{
			// Clearing Category first means the count below reflects only these two starts.
			ServiceRun.Sql("DELETE FROM Category");
			using (var run = new ServiceRun())
			{
				run.Start();
				run.Kill();
				run.Start();
				Assert.Equal(1, ServiceRun.Sql("SELECT count(*) FROM Category WHERE Description = 'Default'"));
			}
		}
	}
}
