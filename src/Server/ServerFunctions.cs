using Common.FunctionsHelper;
using ServiceStack.Text;
using StandardHelper.Models.Internal;
using System.IO;

// The server's functions. Their own work is not in the service's files: each is started and stopped as a ServerFunction.
namespace Server.SF_PromotionManager { public class PromotionManager : ServerFunction { } }
namespace Server.SF_ItemsManager { public class ItemsManager : ServerFunction { } }
namespace Server.SF_OrderManager { public class OrdersManager : ServerFunction { } }
namespace Server.SF_CeDiManager { public class CeDiManager : ServerFunction { } }
namespace Server.SF_DocumentManager { public class DocumentManager : ServerFunction { } }
namespace Server.SF_SellManager { public class SellManager : ServerFunction { } }
namespace Server.SF_PaymentManager { public class PaymentsManager : ServerFunction { } }
namespace Server.SF_AccountingManager { public class AccountingManager : ServerFunction { } }
namespace SF.BalanceManager { public class BalanceManager : ServerFunction { } }
namespace SF.InvoiceManager { public class InvoiceManager : ServerFunction { } }
namespace Server.SF_ScheduledExecutionManager { public class ScheduledExecutionManager : ServerFunction { } }

namespace Server.SF_ClientManager
{
	/// <summary>
	/// Sends messages to the local clients joined to the service's pipe.
	/// </summary>
	public class PipeCallback
	{
		private static readonly PipeCallback _instance = new PipeCallback();
		public static PipeCallback Instance() => _instance;

		/// <summary>
		/// Writes the message as one JSON line to each joined client; a client that has gone is dropped.
		/// </summary>
		public void Send(CallbackMsg msg)
		{
			string line = JsonSerializer.SerializeToString(msg);
			var clients = FunctionHelper.Pipe.Instance().Clients;
			lock (clients)
				clients.RemoveAll(client =>
				{
					try
					{
						client.WriteLine(line);
						return false;
					}
					catch (IOException)
					{
						client.Dispose();
						return true;
					}
				});
		}
	}
}
