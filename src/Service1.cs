/*
 * Runs as a Windows service. The constructor fills the shared GlobalServerProperty and
 * GlobalProperty singletons and the mail settings from app settings. OnStart then runs these steps
 * in order: registering with the update checker, opening the database, starting the license loop,
 * starting the HTTP host, starting the function modules and starting the head-office client loop.
 * Later steps read values that earlier steps stored. The license loop rebuilds the license every
 * minute from a local encrypted file or registry trial data, reconciles it with a remote licensing
 * API and pushes expiry notices through PipeCallback. OnStop clears _continue so both loops exit
 * after their current sleep, then stops the host and the started modules.
 */
using Common.Helper;
using Common.Helper.Extention;
using Common.GlobalProperties;
using DbManager;
using DbManager.DbOperatons;
using DbManager.Interfaces;
using ServiceStack;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using ServiceStack.Text;
using System.Collections.Generic;
using Server.SF_ClientManager;
using Common.FunctionsHelper;
using Common.Model;
using Server.SF_PromotionManager;
using Server.SF_ItemsManager;
using Server.SF_OrderManager;
using Server.SF_CeDiManager;
using Server.SF_DocumentManager;
using Server.SF_SellManager;
using Server.SF_PaymentManager;
using Server.SF_AccountingManager;
using SF.BalanceManager;
using SF.InvoiceManager;
using Server.SF_ScheduledExecutionManager;
using Common.Enum;
using Common.Model.Internal;
using StandardHelper.Models.Internal;
using StandardHelper.Enum;
using System.Net.Http;
using System.Configuration;
using Microsoft.Win32;
using Common.Service.ServiceModel.Login.Request;
using Common.Service.ServiceModel.Login.Response;

namespace Service
{
	public partial class Service1 : ServiceBase
	{

		/// <summary>
		/// Started modules, keyed by type name. Because TryAdd rejects a name that is already
		/// present, a second instance of the same type is never recorded, so stopAll stops each
		/// name at most once.
		/// </summary>
		private ConcurrentDictionary<string, ServerFunction> _functions;
		private string ListeningOn;
		private AppHost _appHost;
		/// <summary>
		/// Volatile because the two background loops read it from pool threads. It is set true in
		/// the constructor and false only in OnStop.
		/// </summary>
		private volatile bool _continue;
		/// <summary>
		/// Built from ServerBasePath, so it follows the entry assembly's folder and not the working
		/// directory.
		/// </summary>
		private readonly string _licensePath;
		private readonly string _urlLicenze;

		public Service1()
		{
			InitializeComponent();

			string GroupIDForAutomaticExecution = ConfigurationManager.AppSettings?["GroupIDForAutomaticExecution"];
			// A missing or empty setting falls back to the group name shown here.
			GlobalProperty.Instance().GroupIDForAutomaticExecution = GroupIDForAutomaticExecution.IsNullOrEmpties() ? "Administrators" : GroupIDForAutomaticExecution;
			ZZZHelper.InitZZZ();

			string portApp = ConfigurationManager.AppSettings["ComunicationPort"];
			string validateCustInvoice = ConfigurationManager.AppSettings["ValidateCustInvoice"];
			ListeningOn = "http://*:" + portApp + "/";
			_continue = true;
			// Must be set before OnStart, because getLicence and sendInfoToDashboard use this key
			// as the password when encrypting and decrypting the license.
			string activationKey = DeviceHelper.GetKey("cyneren");
			GlobalServerProperty.Instance().ActivationKey = activationKey;
			// Only the exact string "1" turns validation on. Any other value, including null,
			// leaves it false.
			GlobalServerProperty.Instance().ValidateCustInvoice = validateCustInvoice == "1";
			GlobalServerProperty.Instance().ServerBasePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			_licensePath = GlobalServerProperty.Instance().ServerBasePath + "\\License\\License.lnerp";

			string urlLicenze = ConfigurationManager.AppSettings["LicenseApiUrl"];
			_urlLicenze = string.IsNullOrWhiteSpace(urlLicenze) ? "https://update.licensing.example/api/" : urlLicenze.Trim();

			_functions = new ConcurrentDictionary<string, ServerFunction>();
			// The same number is written for the update checker in SetCheckerUpdate and sent with
			// the head-office login in initClientToHO.
			GlobalServerProperty.Instance().ServerVersion = 44;
			// The image folders sit under FolderHelper.Current.Path, while the license file sits
			// under ServerBasePath. These two roots can differ.
			GlobalServerProperty.Instance().ImagesFolder = FolderHelper.Current.Path + "\\Images";
			GlobalServerProperty.Instance().ItemsImageFolder = GlobalServerProperty.Instance().ImagesFolder + "\\Items";
			GlobalServerProperty.Instance().ItemsCategoryImageFolder = GlobalServerProperty.Instance().ImagesFolder + "\\ItemsCategories";
			GlobalServerProperty.Instance().CashCategoryImageFolder = GlobalServerProperty.Instance().ImagesFolder + "\\CashCategories";

			GlobalProperty.Instance().LogDB = (ConfigurationManager.AppSettings?["LogDb"] ?? "0") == "1";

			// CreateDirectory does nothing for folders that already exist, so restarting the
			// service is harmless.
			Directory.CreateDirectory(GlobalServerProperty.Instance().ImagesFolder);
			Directory.CreateDirectory(GlobalServerProperty.Instance().ItemsImageFolder);
			Directory.CreateDirectory(GlobalServerProperty.Instance().CashCategoryImageFolder);
			Directory.CreateDirectory(GlobalServerProperty.Instance().ItemsCategoryImageFolder);
			// Mail is configured here, in the constructor, so it is ready before any OnStart step
			// runs.
			initMailingServer();
		}

		protected override void OnStart(string[] args)
		{
			// All steps share one try. SetCheckerUpdate and openDB have no handler of their own,
			// so an exception in either skips every later step and is only logged. OnStart still
			// returns normally, so the service reports as started.
			try
			{
				SetCheckerUpdate();
				// Must run before initClientToHO, because it stores the ServerType that the client
				// loop checks.
				openDB();
				checkLicense();
				StartServerService();
				StartServerFunction();
				initClientToHO();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		private void StartServerFunction()
		{
			try
			{
				// Pipe.Instance() is called before any module is started.
				FunctionHelper.Pipe.Instance();
				// With isAsync false, start waits for each task, so the modules start one after
				// another in this fixed order. A failure inside start is logged there and does not
				// stop the remaining modules.
				start<PromotionManager>(isAsync: false);
				start<ItemsManager>(isAsync: false);
				start<OrdersManager>(isAsync: false);
				start<CeDiManager>(isAsync: false);
				start<DocumentManager>(isAsync: false);
				start<SellManager>(isAsync: false);
				start<PaymentsManager>(isAsync: false);
				start<AccountingManager>(isAsync: false);
				start<BalanceManager>(isAsync: false);
				start<InvoiceManager>(isAsync: false);
				start<ScheduledExecutionManager>(isAsync: false);
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		protected override void OnStop()
		{
			// Cleared first so the loops start no new iteration. A loop that is sleeping may still
			// take up to 60 s (license) or 30 s (head office) to notice.
			_continue = false;
			StopServerService();
			stopAll();
		}

		private void initMailingServer()
		{
			string serverSMTP = ConfigurationManager.AppSettings["ServerSMTP"];
			string serverPortSMTP = ConfigurationManager.AppSettings["ServerPortSMTP"];
			string email = ConfigurationManager.AppSettings["Email"];
			string emailPass = ConfigurationManager.AppSettings["EmailPass"];
			string emailLog = ConfigurationManager.AppSettings["EmailLog"];
			string emailPassLog = ConfigurationManager.AppSettings["EmailPassLog"];
			// Empty settings fall back to fixed defaults, and a port that is not an integer
			// becomes 587. Mail and Password have no fallback and may stay null.
			MailHelper.ServerSMTP = string.IsNullOrEmpty(serverSMTP) ? "smtp.gmail.com" : serverSMTP;
			MailHelper.ServerPortSMTP = serverPortSMTP.ToIntOrNull() ?? 587;
			MailHelper.Mail = email;
			MailHelper.Password = emailPass;
			MailHelper.MailLog = string.IsNullOrEmpty(emailLog) ? "service-log@mail.example" : emailLog;
			MailHelper.PasswordLog = string.IsNullOrEmpty(emailPassLog) ? "<LOG_MAIL_PASSWORD>" : emailPassLog;
			MailHelper.Init();
		}

		private void StartServerService()
		{
			try
			{
				// The library license is registered before the AppHost is created. Init runs
				// before Start opens the ListeningOn prefix.
				var d = "<SERVICESTACK_LICENSE_KEY>";
				Licensing.RegisterLicense(d);
				_appHost = new AppHost();
				_appHost.Init();
				_appHost.Start(ListeningOn);
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		private void StopServerService()
		{
			try
			{
				// _appHost stays null if StartServerService failed before assigning it; the
				// null-conditional call covers that case.
				_appHost?.Stop();
			}
			catch (Exception ex)
			{
				Logger.Error(ex);
			}
		}

		private void openDB()
		{
			// The ?? only covers a missing setting, so an empty AddressDb value is passed on as
			// is.
			var addressDb = ConfigurationManager.AppSettings["AddressDb"] ?? "localhost";
			GlobalServerProperty.Instance().ServerAddress = addressDb;
			GlobalStaticMethods.ServerDbName = GlobalStaticMethods.DbNameOrDefault(ConfigurationManager.AppSettings["DbName"]);
			Logger.Info("Server database: " + GlobalStaticMethods.ServerDbName);
			// The database is initialised with the static credentials before DbManager hands out
			// its interfaces.
			DatabaseEntities.Init(addressDb, GlobalStaticMethods.UserDb, GlobalStaticMethods.PswDb, GlobalStaticMethods.ServerDbName);
			// The one-second pause separates getting the DbManager interfaces from the first
			// category write. This method has no try, so errors propagate to OnStart.
			DbManager.DbManager.Instance(out IDbOnStartup db_Category, out IDbItems db_Items, out IDbServerConfig db_serverConfig);
			Thread.Sleep(1000);
			db_Category.SetCategory();
			ServerConfigModel serverConfig = db_serverConfig.GetServerConfig();
			GlobalServerProperty.Instance().ServerType = serverConfig.ServerType;
		}

		/// <summary>
		/// Creates TFunction through its parameterless constructor and starts it on a pool thread.
		/// The instance is recorded only after Start returns, so a module whose Start throws is
		/// never passed to stopAll. With the default isAsync true, the call returns without
		/// waiting.
		/// </summary>
		private void start<TFunction>(bool isAsync = true) where TFunction : ServerFunction
		{
			var task = Task.Run(() =>
			{
				try
				{
					TFunction functionInstance = (TFunction)Activator.CreateInstance(typeof(TFunction));
					functionInstance.Start();
					if (_functions.TryAdd(typeof(TFunction).Name, functionInstance))
						Logger.Info("Start function: " + typeof(TFunction).Name);
				}
				catch (Exception ex)
				{
					Logger.Error(ex);
				}
			});
			if (!isAsync)
				task.Wait();
		}

		public void stopAll()
		{
			// A ConcurrentDictionary can be enumerated while it changes. Each module's failure is
			// logged by message only, and the loop moves on to the next module.
			foreach (ServerFunction functionInstance in _functions.Values)
			{
				try
				{
					functionInstance.Stop();
				}
				catch (Exception ex)
				{
					Logger.Info(ex.Message);
				}
			}
		}

		private void checkLicense()
		{
			// Each pass reads the local license, reconciles it remotely, then publishes the result
			// globally and sends any expiry notice.
			System.Threading.Tasks.Task.Run(() =>
			{

				while (_continue)
				{
					try
					{
						string encLicense;
						GlobalServerProperty.Instance().LicenseModel = getLicence(out encLicense);
						bool? send = sendInfoToDashboard(GlobalServerProperty.Instance().LicenseModel, encLicense);
						// A null result (an exception in reconciliation) only logs a warning and
						// keeps the locally read license.
						if (send == null)
							Logger.Warning("Dbs");
						LicenseModel license = GlobalServerProperty.Instance().LicenseModel;
						// False means the remote record is disabled. The license file is deleted
						// and the global license is cleared.
						if (send != null && send == false)
						{
							File.Delete(_licensePath);
							license = null;
							GlobalServerProperty.Instance().LicenseModel = null;
						}
						// A lifted comparison with a null Expiration is false, so a limited
						// license without an expiration counts as expired here. This is also why
						// Expiration.Value is safe in the else branch.
						if (license == null || (!license.IsUnlimited && !(license.Expiration > DateTime.Now)))
							PipeCallback.Instance().Send(new CallbackMsg(new LicenseExpirationInfo(true, false, null, 0)));
						else
						{
							// A limited license that expires within 15 days gets a warning
							// carrying the date and the days left. For example, 10 days left sends
							// a warning, while 20 days left sends nothing.
							if (!license.IsUnlimited && (license.Expiration.Value - DateTime.Now).TotalDays < 15)
								PipeCallback.Instance().Send(new CallbackMsg(new LicenseExpirationInfo(false, false, license.Expiration, (license.Expiration.Value - DateTime.Now).TotalDays.ToInt())));
						}
					}
					catch (Exception ex)
					{
						Common.Helper.Logger.Error(ex);
					}
					finally
					{
						// In finally so that the 60-second wait also follows an exception and a
						// failure cannot make the loop spin.
						Thread.Sleep(60000);
					}
				}
			});
		}

		/// <summary>
		/// Returns true after reconciling, false when the remote record exists but is disabled, and
		/// null on any exception. It branches on whether the remote record (Leggi) and the local
		/// model exist. Because licenseModel is a by-value parameter, reassigning it here does not
		/// change the caller's global. Changes reach the next pass only through the file written
		/// here.
		/// </summary>
		private bool? sendInfoToDashboard(LicenseModel licenseModel, string encLicense)
		{
			string _key;
			try
			{
				var _licenseFile = new FileInfo(_licensePath);
				// Makes sure the License folder exists before any File.WriteAllText.
				Directory.CreateDirectory(_licenseFile.DirectoryName);
				bool retVal = true;

				string machineName = Environment.MachineName;
				Dashbord _dashbord = null;
				{
					_key = GlobalServerProperty.Instance().ActivationKey;
					_dashbord = LicenzeHttps.Leggi(_urlLicenze, _key, machineName);
					// With neither a remote record nor a local model, a one-month demo is
					// registered remotely. The demo model built here is not written to the license
					// file.
					if (_dashbord == null && licenseModel == null)
					{
						var reg = DateTime.Now;
						var exp = reg.AddMonths(1);
						_dashbord = new Dashbord()
						{
							ActivationKey = _key,
							Demo = true,
							Expiration = exp.Ticks,
							ExpirationTxt = exp.ToString("dd-MM-yyyy HH:mm:ss"),
							IpAddress = "",
							IsUnlimited = false,
							LastPing = reg.Ticks,
							PcName = machineName,
							Registration = reg.Ticks,
							RegistrationTxt = reg.ToString("dd-MM-yyyy HH:mm:ss"),
							ClearLicense = null,
							License = null,
							Enabled = true,
							Description = "Demo",
							Command = "",
							Mobile = false
						};
						LicenzeHttps.Registra(_urlLicenze, _dashbord);
						licenseModel = new LicenseModel()
						{
							Expiration = exp,
							IsDemo = true,
							IsUnlimited = false,
							Registration = reg,
							CanMobile = true,
							LicenseType = LicenseType.Base,
							MaxCash = 2
						};
					}
					else if (_dashbord == null && licenseModel != null)
					{
						// With only a local model, it is serialized, encrypted with the activation
						// key and registered remotely together with its clear copy.
						string license = JsonSerializer.SerializeToString(licenseModel, typeof(LicenseModel));
						String encriptedLicense = AesHelper.SimpleEncryptWithPassword(license, _key);
						_dashbord = new Dashbord()
						{
							ActivationKey = _key,
							Demo = licenseModel.IsDemo,
							Expiration = licenseModel.Expiration?.Ticks,
							ExpirationTxt = licenseModel.Expiration?.ToString("dd-MM-yyyy HH:mm:ss"),
							IpAddress = "",
							IsUnlimited = licenseModel.IsUnlimited,
							LastPing = DateTime.Now.Ticks,
							PcName = machineName,
							Registration = licenseModel.Registration?.Ticks ?? DateTime.Now.Ticks,
							RegistrationTxt = (licenseModel.Registration ?? DateTime.Now).ToString("dd-MM-yyyy HH:mm:ss"),
							ClearLicense = license,
							License = encriptedLicense,
							Enabled = true,
							Command = "",
							Mobile = licenseModel.CanMobile,
							LicenseType = licenseModel.LicenseType.ToIntOrNull() ?? (int)LicenseType.Base,
							MaxCash = licenseModel.MaxCash,
							RetailEnabled = licenseModel.RetailEnabled,
							RestaurantEnabled = licenseModel.RestaurantEnabled,
							MaxWaiterDevices = licenseModel.MaxWaiterDevices,
							MaxKitchenDevices = licenseModel.MaxKitchenDevices,
							MaxTableDevices = licenseModel.MaxTableDevices,
							MaxTotemDevices = licenseModel.MaxTotemDevices,
						};
						LicenzeHttps.Registra(_urlLicenze, _dashbord);
					}
					else if (_dashbord != null && licenseModel == null)
					{
						// With only a remote record, a local model is built from it, with null
						// fields defaulting to Base type, Retail enabled and zero counts. It is
						// then saved encrypted and sent back through Allinea.
						licenseModel = new LicenseModel()
						{
							Expiration = _dashbord.Expiration.ToDatetimeOrNull(),
							IsDemo = _dashbord.Demo,
							IsUnlimited = _dashbord.IsUnlimited,
							Registration = _dashbord.Registration.ToDateTime(),
							CanMobile = _dashbord.Mobile ?? false,
							LicenseType = _dashbord.LicenseType.ToEnumOrNull<LicenseType>() ?? LicenseType.Base,
							MaxCash = _dashbord.MaxCash ?? 0,
							RetailEnabled = _dashbord.RetailEnabled ?? true,
							RestaurantEnabled = _dashbord.RestaurantEnabled ?? false,
							MaxWaiterDevices = _dashbord.MaxWaiterDevices ?? 0,
							MaxKitchenDevices = _dashbord.MaxKitchenDevices ?? 0,
							MaxTableDevices = _dashbord.MaxTableDevices ?? 0,
							MaxTotemDevices = _dashbord.MaxTotemDevices ?? 0
						};
						string license = JsonSerializer.SerializeToString(licenseModel, typeof(LicenseModel));
						String encriptedLicense = AesHelper.SimpleEncryptWithPassword(license, _key);
						File.WriteAllText(_licensePath, encriptedLicense);
						_dashbord.ClearLicense = license;
						_dashbord.License = encLicense;
						_dashbord.LastPing = DateTime.Now.Ticks;
						LicenzeHttps.Allinea(_urlLicenze, _dashbord);
					}
					else if (_dashbord != null && licenseModel != null)
					{
						// A disabled remote record returns false before any ping.
						if (!_dashbord.Enabled)
							return false;
						// Every field is compared using the same null defaults as when building a
						// model. Any difference rewrites the local file from the remote record, so
						// the remote values win. The ping is sent in both cases.
						if (_dashbord.IsUnlimited == licenseModel.IsUnlimited &&
							_dashbord.Demo == licenseModel.IsDemo &&
							_dashbord.Expiration == licenseModel.Expiration?.Ticks &&
							_dashbord.Mobile == licenseModel.CanMobile &&
							_dashbord.MaxCash == licenseModel.MaxCash &&
							_dashbord.LicenseType == (int)licenseModel.LicenseType &&
							(_dashbord.RetailEnabled ?? true) == licenseModel.RetailEnabled &&
							(_dashbord.RestaurantEnabled ?? false) == licenseModel.RestaurantEnabled &&
							(_dashbord.MaxWaiterDevices ?? 0) == licenseModel.MaxWaiterDevices &&
							(_dashbord.MaxKitchenDevices ?? 0) == licenseModel.MaxKitchenDevices &&
							(_dashbord.MaxTableDevices ?? 0) == licenseModel.MaxTableDevices &&
							(_dashbord.MaxTotemDevices ?? 0) == licenseModel.MaxTotemDevices)
						{
						}
						else
						{
							licenseModel = new LicenseModel()
							{
								Expiration = _dashbord.Expiration.ToDatetimeOrNull(),
								IsDemo = _dashbord.Demo,
								IsUnlimited = _dashbord.IsUnlimited,
								Registration = _dashbord.Registration.ToDateTime(),
								CanMobile = _dashbord.Mobile ?? false,
								LicenseType = _dashbord.LicenseType.ToEnumOrNull<LicenseType>() ?? LicenseType.Base,
								MaxCash = _dashbord.MaxCash ?? 0,
								RetailEnabled = _dashbord.RetailEnabled ?? true,
								RestaurantEnabled = _dashbord.RestaurantEnabled ?? false,
								MaxWaiterDevices = _dashbord.MaxWaiterDevices ?? 0,
								MaxKitchenDevices = _dashbord.MaxKitchenDevices ?? 0,
								MaxTableDevices = _dashbord.MaxTableDevices ?? 0,
								MaxTotemDevices = _dashbord.MaxTotemDevices ?? 0
							};
							String encriptedLicense = AesHelper.SimpleEncryptWithPassword(JsonSerializer.SerializeToString(licenseModel, typeof(LicenseModel)), _key);
							File.WriteAllText(_licensePath, encriptedLicense);
						}
						LicenzeHttps.Ping(_urlLicenze, _key, machineName, DateTime.Now.Ticks);
					}
				}
				return retVal;

			}
			catch (Exception ex)
			{
				Common.Helper.Logger.Error(ex);
				return null;
			}
		}

		/// <summary>
		/// encLicense receives the raw file text, or "" when there is no file. The method returns
		/// null on any exception, on an expired trial, or when the tick guard fails.
		/// </summary>
		private LicenseModel getLicence(out string encLicense)
		{
			encLicense = "";
			try
			{
				string REGISTRY_PATH = @"SOFTWARE\QuareRex";
				string REGISTRY_PATH_NEW = @"SOFTWARE\Cyneren";
				string SQL_LITE_NAME = "ServerParam.db";
				string dump = "InternalServerDump";
				SqlLiteHelper sqlLite = new SqlLiteHelper(SQL_LITE_NAME);
				// The SQLite file and its LastTick row are created only when the file is missing
				// from the base directory.
				if (!File.Exists(AppContext.BaseDirectory + SQL_LITE_NAME))
				{
					create(sqlLite, dump);
				}

				RegistryKey registryKeyOld = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_PATH);
				RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_PATH_NEW);
				// The trial is seeded only when both registry keys are absent, with an expiry 60
				// days after the first run.
				if (registryKeyOld == null && registryKey == null)
				{
					registryKeyOld = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(REGISTRY_PATH);
					registryKeyOld.SetValue("Exp", DateTime.Now.AddDays(60).Ticks.ToString());
					registryKeyOld.SetValue("Reg", DateTime.Now.Ticks.ToString());
					registryKeyOld.Close();
					registryKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(REGISTRY_PATH_NEW);
					registryKey.SetValue("Exp", DateTime.Now.AddDays(60).Ticks.ToString());
					registryKey.SetValue("Reg", DateTime.Now.Ticks.ToString());
					registryKey.Close();
				}
				LicenseModel licenseModel = null;
				var licenseFile = _licensePath;
				if (File.Exists(licenseFile))
				{
					string license = File.ReadAllText(licenseFile);
					encLicense = license;
					string key = GlobalServerProperty.Instance().ActivationKey;
					license = Common.Helper.AesHelper.SimpleDecryptWithPassword(license, key);
					licenseModel = JsonSerializer.DeserializeFromString<LicenseModel>(license);
				}


				if (licenseModel == null)
				{
					Logger.Warning("License not valid.");
					registryKeyOld = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_PATH);
					registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_PATH_NEW);
					// Only the old key's values are read when falling back to the trial.
					DateTime? expiration = registryKeyOld.GetValue("Exp").ToLongOrNull().ToDatetimeOrNull();
					DateTime? registration = registryKeyOld.GetValue("Reg").ToLongOrNull().ToDatetimeOrNull();
					expiration = registryKeyOld.GetValue("Exp").ToLongOrNull().ToDatetimeOrNull();
					registration = registryKeyOld.GetValue("Reg").ToLongOrNull().ToDatetimeOrNull();
					// An expired or missing trial sends an expiration notice and leaves
					// licenseModel null.
					if (expiration != null && expiration.Value > DateTime.Now)
					{
						licenseModel = new LicenseModel()
						{
							Expiration = expiration.Value,
							IsUnlimited = false,
							Registration = registration.Value,
							IsDemo = true,
							CanMobile = true,
							LicenseType = LicenseType.Base,
							MaxCash = 2
						};
					}
					else
						PipeCallback.Instance().Send(new CallbackMsg(new LicenseExpirationInfo(true, false, null, 0)));
				}
				// For limited licenses, the expiration must be in the future and the stored
				// LastTick must be earlier than now. On success LastTick moves to now. If the
				// clock later reads earlier than a stored tick, the license is rejected.
				if (licenseModel != null && !licenseModel.IsUnlimited)
				{
					long lastServerTick = sqlLite.GetDataTable("SELECT * FROM " + dump).Rows.Find("LastTick")["Value"].ToLong();
					if (licenseModel.Expiration.HasValue && licenseModel.Expiration > DateTime.Now && lastServerTick < DateTime.Now.Ticks)
					{
						sqlLite.Update(
							dump,
							new Dictionary<string, string> { { "Value", string.Format("{0}", DateTime.Now.Ticks) } },
							"ID='LastTick'"
							);
					}
					else
					{
						licenseModel = null;
						Logger.Warning("License not valid.");
					}
				}
				return licenseModel;
			}
			catch (Exception ex)
			{
				Common.Helper.Logger.Error(ex);
				return null;
			}
		}

		/// <summary>
		/// Creates the database and a two-column table keyed by TEXT ID. It seeds LastTick with "0"
		/// so the first tick comparison passes. Errors are only logged.
		/// </summary>
		private void create(SqlLiteHelper sqlLite, string tableName)
		{
			try
			{
				sqlLite.Create();
				sqlLite.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS " + tableName + "(ID TEXT PRIMARY KEY, Value TEXT NOT NULL);");
				sqlLite.Insert(tableName, new Dictionary<string, string> { { "ID", "LastTick" }, { "Value", "0" } });
			}
			catch (Exception ex)
			{
				Common.Helper.Logger.Error(ex);
			}
		}

		private void SetCheckerUpdate()
		{
			// Takes the drive letter of the base directory. A base on drive D puts the config
			// folder under the fixed path on D.
			var checkerFolder = AppDomain.CurrentDomain.BaseDirectory.Trim().Substring(0, 1) + ":\\Cyneren\\CynerenUpdateChecker";
			Directory.CreateDirectory(checkerFolder);
			// Exceptions here are not caught locally, so they abort the rest of OnStart.
			string txtJson = JsonSerializer.SerializeToString(new ServiceUpdateModel() { Directory = GlobalServerProperty.Instance().ServerBasePath, CynerenAppType = CynerenAppType.Service, Version = GlobalServerProperty.Instance().ServerVersion }, typeof(ServiceUpdateModel));
			File.WriteAllText($"{checkerFolder}\\{CynerenAppType.Service}.cynerenCfg", txtJson);
		}

		private void initClientToHO()
		{
			// Every 30 s, while this server's type is Negozio and no client is stored, it tries to
			// log in to head office. Once Client is set, the loop only sleeps.
			Task.Run(() =>
			{
				while (_continue)
				{
					try
					{
						if (GlobalServerProperty.Instance().ServerType == ServerType.Negozio && GlobalServerProperty.Instance().Client == null)
						{
							string addressHo = null;
							string port = "12000";
							using (var db_entities = new DatabaseEntities(true, 1800))
							{
								addressHo = db_entities.ServerConfig.Select(s => s.AddressHO).FirstOrDefault();
							}
							var ipAndPort = (addressHo ?? "").Split(':');
							addressHo = ipAndPort[0];
							if (ipAndPort.Length > 1)
								port = ipAndPort[1];
							if (!addressHo.IsNullOrEmpties())
							{
								var client = new JsonServiceClient($"http://{addressHo}:{port}/");
								var response = client.Post(new LoginRequest("ServerBo", "<HO_SERVER_PASSWORD>", GlobalServerProperty.Instance().ServerVersion.ToString(), null, null, ClientType.Server));
								// Client is stored last. Its being non-null is what stops further
								// login attempts; a failed Post is logged and retried on the next
								// pass.
								GlobalServerProperty.Instance().Token = response.Token;
								GlobalServerProperty.Instance().Client = client;
							}
							else
							{
								Logger.Error("Address HO not set");
							}
						}
					}
					catch (Exception ex)
					{
						Logger.Error(ex);
					}
					finally
					{
						Thread.Sleep(30000);
					}
				}
			});
		}
	}
}
