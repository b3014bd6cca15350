/*
 * Hosts the application, its SQLite helper and a background loop that tracks saved controllers on
 * the network. The parameterless constructor opens the database and starts UpnpTask, which resets
 * the status columns and then repeatedly reads the device table. For each device it either pings
 * over HTTP or searches by UUID with SSDP, saving the result and publishing status changes through
 * MessagingCenter. Pages request a discovery scan with a StartSearch message; the loop runs one
 * SSDP search, whose DeviceAvailable handler stores new devices in a pending table and sends
 * FoundDevice responses. Sleep and resume hooks manage Wi-Fi, and static helpers convert hex.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

#region Compile Plugin
using PCLStorage;
#endregion

using Plugin.Connectivity;
using System.Collections.Generic;
using Rssdp;
using System.Net.Http;

using RssdpSample;
using Rssdp.Infrastructure;

namespace CurtainController
{
    public partial class App : Application
    {
		String dbPath;
		
		/// <summary>
		/// Only stores the path and registers the discovery service; unlike the parameterless
		/// constructor, it neither opens the database nor starts the polling loop.
		/// </summary>
		public App(String path)
		{
			DependencyService.Register<DiscoveryService>();
			dbPath = path;
			
			
			InitializeComponent();
			
			MainPage = new MasterMenu();
		}

		/// <summary>
		/// Message keys and payload types exchanged between pages and the polling loop: commands on
		/// UPNP_CMD, search results on UPNP_RESP, online changes on UPNP_STAT and the account name
		/// on ACCOUNT_INFO.
		/// </summary>
		public class UpnpMsg
		{
            public static string UPNP_CMD = "UPNPCMD";
            public static string UPNP_RESP = "UPNPRESP";
            public static string UPNP_STAT = "UPNPSTAT";
            public static string ACCOUNT_INFO = "ACCOUNTINFO";
            public class StartSearch   
			{
                public string DeviceType { get; set; }
            }
            public class FoundDevice   
			{
                public string DeviceSerial { get; set; }
                public bool EndSearch { get; set; }
            }
            public class StatusChange   
			{
                public int ID { get; set; }
                public bool Online { get; set; }
            }
            public class AccountInfo
            {
                public string Name { get; set; }
            }
        }
		public const string dbNAME = "CurtainSQLite.db3";
		public const string serverIP = "www.curtain-cloud.example/CurtainService/";
		public static HelperDatabase database = null;
		private static SsdpDeviceLocator deviceLocator = null;
		const int MAX_UPNP_TASK = 3;
		private string searchcmd = "";
		public static NetworkVariable netvar = new NetworkVariable();
		/// <summary>
		/// The setter handles three cases. Empty clears the pending command. A value starting with
		/// chk leaves the command unchanged and answers with a status-only response: EndSearch is
		/// false while the locator is searching, true otherwise. Any other value becomes the
		/// pending device type; if a search is already running, the serials already stored are
		/// replayed so a newly opened page sees them.
		/// </summary>
		public string StartSearchCmd
		{
			get { return this.searchcmd; }
			set
			{
				if (value.Length == 0)
				{
					if (deviceLocator != null)
					{
						if (deviceLocator.IsSearching == true)
							System.Diagnostics.Debug.WriteLine("wanilla search going");
					}
					searchcmd = value;	// set search type.
				}
				else if (String.Compare(value,0,"chk",0,3) == 0)
				{
					if (deviceLocator != null)
					{
						if (deviceLocator.IsSearching == true)
						{
							UpnpMsg.FoundDevice fndmgs = new UpnpMsg.FoundDevice();
							fndmgs.DeviceSerial = "";
							fndmgs.EndSearch = false;
							MessagingCenter.Send(fndmgs, UpnpMsg.UPNP_RESP);
						}
						else {
							UpnpMsg.FoundDevice fndmgs = new UpnpMsg.FoundDevice();
							fndmgs.DeviceSerial = "";
							fndmgs.EndSearch = true;
							MessagingCenter.Send(fndmgs, UpnpMsg.UPNP_RESP);
						}
					}
					else
					{
						UpnpMsg.FoundDevice fndmgs = new UpnpMsg.FoundDevice();
						fndmgs.DeviceSerial = "";
						fndmgs.EndSearch = true;
						MessagingCenter.Send(fndmgs, UpnpMsg.UPNP_RESP);
					}
				}
				else
				{
					if (deviceLocator != null)
					{
						if (deviceLocator.IsSearching == true)
						{	// notification go current table.
							// Result blocks the message handler until the query completes.
							var query = HelperDatabase.database.QueryAsync<WifiAddDeviceDB>("SELECT * FROM [WifiAddDeviceDB]");
							if (query.Result.Count > 0)
							{
								foreach (var raw in query.Result)
								{
									UpnpMsg.FoundDevice fndmgs = new UpnpMsg.FoundDevice();
									fndmgs.DeviceSerial = raw.Serial;
									fndmgs.EndSearch = false;
									MessagingCenter.Send(fndmgs, UpnpMsg.UPNP_RESP);

									System.Diagnostics.Debug.WriteLine("Exist:"+raw.Serial);
								}
							}
							else
							{
								UpnpMsg.FoundDevice fndmgs = new UpnpMsg.FoundDevice();
								fndmgs.DeviceSerial = "";
								fndmgs.EndSearch = false;
								MessagingCenter.Send(fndmgs, UpnpMsg.UPNP_RESP);
							}
						}
					}
					// set search type.
					searchcmd = value;  
				}
			}
		}
		static public bool RemoveSSID = false;
		static public bool PauseMain = false;
		static public string LastDevReboot = "";

		/// <summary>
		/// Counter tracks link health: zero or above counts successful pings, below zero counts
		/// failures. A reply starting with NACK counts as a live device. A first failure sets -1,
		/// and a second makes -2, which marks the device offline, resets the counter and sends a
		/// status message. A success while negative resets the counter to 0.
		/// </summary>
		private async Task HttpPing(WifiDeviceDB devDB, int timeout)
		{
			string uriAddr = "http://" + devDB.IpAddr + "/HttpCmd.cgi";
			CurtainConnect curtainConnect = new CurtainConnect();
			if ((await curtainConnect.SendReq(uriAddr, timeout) > 0) &&
				(0 == String.Compare(curtainConnect.RxData, 0, "NACK", 0, 4)))
			{
				devDB.Online = true;
				if (devDB.Counter < 0)
					devDB.Counter = 0;
				else
					devDB.Counter++;
			}
			else
			{
				if (devDB.Counter < 0)
				{
					devDB.Counter--;
					if (devDB.Counter < -1)
					{
						devDB.Online = false;
						devDB.Counter = 0;
						UpnpMsg.StatusChange statusChage = new UpnpMsg.StatusChange();
						statusChage.ID = devDB.ID;
						statusChage.Online = false;
						await HelperDatabase.database.UpdateAsync(devDB);
						MessagingCenter.Send(statusChage, UpnpMsg.UPNP_STAT);
					}
				}
				else
				{	// start check.
					devDB.Counter = -1;
				}
			}

			// Saves the counter and online flag whatever the outcome.
			await HelperDatabase.database.UpdateAsync(devDB);
		}

		/// <summary>
		/// Searches for one device by UUID for timeout seconds. The first match becomes the stored
		/// address, marked online with a zero counter. With no match Counter becomes -1, so an
		/// online device gets one HTTP ping next pass, and a failed ping marks it offline.
		/// </summary>
		public async Task SearchUUID(string uuid, int devID, int timeout)
		{
			string deviceIP = "";
			using (SsdpDeviceLocator deviceLocator = new SsdpDeviceLocator())
			{
				try
				{
					deviceLocator.NotificationFilter = "uuid:"+uuid;
					var discoveredDevices = await deviceLocator.SearchAsync(deviceLocator.NotificationFilter, new TimeSpan(0, 0, timeout));
					foreach (var discoveredDevice in discoveredDevices)
					{
						var fullDevice = await discoveredDevice.GetDeviceInfo();// Attempt to get full device info - note this could throw TaskCancelledException if device info request doesn't respond quick enough.   
						deviceIP = fullDevice.PresentationUrl.ToString();
						deviceIP = deviceIP.Substring(7);
						deviceIP = deviceIP.TrimEnd(new Char[] { '/' });
						// The row is read before the update so that its old Online value decides
						// whether an online message is due.
						List<WifiDeviceDB> statusDB = await HelperDatabase.database.QueryAsync<WifiDeviceDB>("SELECT * FROM [WifiDeviceDB] WHERE ID=?", devID);
						await HelperDatabase.database.QueryAsync<WifiDeviceDB>("UPDATE [WifiDeviceDB] SET IpAddr=?, Online='1', Counter='0' WHERE ID=?", deviceIP, devID);
						if ((statusDB.Count > 0) &&
							(statusDB[0].Online == false))
						{	// off line to online, sent status
							UpnpMsg.StatusChange statusChage = new UpnpMsg.StatusChange();
							statusChage.ID = devID;
							statusChage.Online = true;
							MessagingCenter.Send(statusChage, UpnpMsg.UPNP_STAT);
						}
						break;
					}
					if (deviceIP.Length == 0)
					{	// can not found mark DB to off line.
						await HelperDatabase.database.QueryAsync<WifiDeviceDB>("UPDATE [WifiDeviceDB] SET Counter='-1' WHERE ID=?", devID);
					}
				}
				catch (OperationCanceledException cex)
				{
					// ignore, searching got cancelled, so no devices to display.   
				}
				catch (Exception ex)
				{
					// Search for upnp device failed.  
				}
			}
		}

		/// <summary>
		/// sInit reads the device list, sPollChild polls every device once, and sIdle waits until a
		/// timer sets the state back to sInit.
		/// </summary>
		private enum upnptaskState
		{
			sInit,
			sPollChild,
			sIdle
		};

		/// <summary>
		/// Runs for each device that answers a discovery search. The device info is fetched up to
		/// four times until a serial number appears. A serial found in neither the saved table nor
		/// the pending table is inserted as a pending row and reported to the page.
		/// </summary>
		private static async void upnpType_DeviceAvailable(object sender, DeviceAvailableEventArgs e)
		{
			if (deviceLocator != null)
			{
				string uriLink = "";
				uriLink = e.DiscoveredDevice.DescriptionLocation.ToString();
				uriLink = uriLink.Substring(7);     // remove "http://"
				// Parses the text before the first dot as the first address octet; a location
				// whose host starts with 0. is skipped.
				if (int.Parse(uriLink.Substring(0,uriLink.IndexOf("."))) == 0)
					return;		// filter error ip found.
				try
				{
					// Result blocks inside the handler; a failed or timed-out request surfaces as
					// an exception, caught below.
					SsdpDevice deviceInfo = e.DiscoveredDevice.GetDeviceInfo().Result;
					for (int retryloop=0;retryloop<3;retryloop++)
					{
						if (deviceInfo.SerialNumber.Length > 0)
							break;
						deviceInfo = e.DiscoveredDevice.GetDeviceInfo().Result;
					}
					if (deviceInfo.SerialNumber.Length > 0)
					{
						var query = await HelperDatabase.database.QueryAsync<WifiDeviceDB>("SELECT * FROM [WifiDeviceDB] WHERE Serial=?", deviceInfo.SerialNumber);
						if (query.Count == 0)
						{	// Check this device from newly deviceadd list.
							var query1 = await HelperDatabase.database.QueryAsync<WifiAddDeviceDB>("SELECT * FROM [WifiAddDeviceDB] WHERE Serial=?", deviceInfo.SerialNumber);
							if (query1.Count == 0)
							{
								WifiAddDeviceDB devDB = new WifiAddDeviceDB();
								devDB.Serial = deviceInfo.SerialNumber;
								devDB.IpAddr = deviceInfo.PresentationUrl.ToString();
								devDB.Type = deviceInfo.ModelName;
								devDB.UUID = deviceInfo.Uuid;
								await HelperDatabase.database.InsertAsync(devDB);

								UpnpMsg.FoundDevice fndmgs = new UpnpMsg.FoundDevice();
								fndmgs.DeviceSerial = deviceInfo.SerialNumber;
								fndmgs.EndSearch = false;
								MessagingCenter.Send(fndmgs, UpnpMsg.UPNP_RESP);

								System.Diagnostics.Debug.WriteLine("SERIAL:" + deviceInfo.SerialNumber + " Type:" + deviceInfo.ModelName + "UDN"+deviceInfo.Uuid);
							}

						}
					}
				}
				catch (Exception ex)
				{
					// The device info request failed or timed out, so this device is skipped.
				}
			}
		}
		// polling
		public async Task UpnpTask()
		{
			// Runs without end. Each pass waits out PauseMain, advances the state machine one
			// step, then serves any pending search command before a 100 ms delay.
			upnptaskState state = upnptaskState.sInit;
			bool FastPoll = true;
			WifiDeviceDB devdb = new WifiDeviceDB();
			List<WifiDeviceDB> query = null;
			// Search commands are only taken once this loop has started.
			MessagingCenter.Subscribe<UpnpMsg.StartSearch>(this, UpnpMsg.UPNP_CMD, (sender) =>
			{
				StartSearchCmd = sender.DeviceType;
			});
			// Every device starts offline, so the first pass searches for each one by UUID.
			await HelperDatabase.database.QueryAsync<WifiDeviceDB>("UPDATE [WifiDeviceDB] SET Online = '0'"); // clear all online status
			await HelperDatabase.database.QueryAsync<WifiDeviceDB>("UPDATE [WifiDeviceDB] SET Counter = '0'"); // clear all counter status

			// get account info.
			var accountInfo = await HelperDatabase.database.QueryAsync<AccountDB>("SELECT * from [AccountDB] WHERE ID = '0'");
			// Only the first matching account row is published.
			foreach (AccountDB account in accountInfo)
			{
				UpnpMsg.AccountInfo info = new UpnpMsg.AccountInfo();
				info.Name = account.Name;
				MessagingCenter.Send(info, UpnpMsg.ACCOUNT_INFO);
				break;
			}

			// For the first 30 seconds FastPoll keeps timeouts at 3 seconds and the poll interval
			// at 1 second.
			Device.StartTimer(new TimeSpan(0, 0, 30), () =>
			{
				FastPoll = false;
				return false;
			});

			while (true)
			{
				while(PauseMain == true)
				{
					await Task.Delay(100);
				}

				switch (state)
				{
					case upnptaskState.sInit:
                        if (CrossConnectivity.Current.IsConnected == false)
                        {	// not connected to wifi.
							state = upnptaskState.sIdle;
							// The timer writes the captured local, so the loop sees sInit again on
							// a pass after 9 seconds.
							Device.StartTimer(new TimeSpan(0, 0, 9), () => { state = upnptaskState.sInit; return false; });
							break;
						}
						query = await HelperDatabase.database.QueryAsync<WifiDeviceDB>("SELECT * FROM [WifiDeviceDB]");
						state = upnptaskState.sPollChild;
						if (query.Count == 0)
                        {
							state = upnptaskState.sIdle;
							Device.StartTimer(new TimeSpan(0, 0, 9), () => { state = upnptaskState.sInit; return false; });
						}
						break;
					case upnptaskState.sPollChild:
						// build arrya task.
						List<Task> tasks = new List<Task>();
	
						int http_timeout;
						int emt_timeout;
						bool NoPoll;
						if (FastPoll == true)
						{
							http_timeout = 3;
							emt_timeout = 3;
						}
						else
						{
							http_timeout = 5;
							emt_timeout = 5;
						}
						// NoPoll stays true only when no device was offline; any UUID search for
						// an offline device sets it false.
						NoPoll = true;
						for (int count = 0; count < query.Count; count++)
						{
							devdb = query[count];
							// offline always search.
							if (devdb.Online == false)
							{	
								tasks.Add(SearchUUID(devdb.UUID, devdb.ID, emt_timeout));
								NoPoll = false;
								continue;
							}
							if (devdb.Counter < 0)
							{	// try HTTP access
								tasks.Add(HttpPing(devdb, http_timeout));
							}
							else if (devdb.Counter > 6)
							{   // upnp search check
								tasks.Add(SearchUUID(devdb.UUID, devdb.ID, emt_timeout));
							}
							else
							{   // try HTTP access
								tasks.Add(HttpPing(devdb, http_timeout));
							}
						}
						// all task complete
						await Task.WhenAll(tasks);
						// set next task time.
						int SetTimer;
						// Next pass delay: 1 s during FastPoll, 9 s when every device was online,
						// 5 s when any was being searched for.
						if (FastPoll == true)
						{
							SetTimer = 1;
						}
						else if (NoPoll == true)
                        {   // http?error
							SetTimer = 9;
                        }
                        else 
						{
							SetTimer = 5;
						}
						Device.StartTimer(new TimeSpan(0, 0, SetTimer), () =>
						{	// next polling counter.
							state = upnptaskState.sInit;
							return false;
						});
						// implement state machine.
						state = upnptaskState.sIdle;
						break;
					case upnptaskState.sIdle:	// enter low power mode
						break;
					default:
						break;
				}
				// Upnp Search task.
				if (this.searchcmd.Length != 0)
				{
					// Each discovery starts with an empty pending table, then an empty-serial
					// response tells the page the scan is running.
					await HelperDatabase.database.QueryAsync<WifiAddDeviceDB>("DELETE FROM [WifiAddDeviceDB]");
					UpnpMsg.FoundDevice fndmgs = new UpnpMsg.FoundDevice();
					fndmgs.DeviceSerial = "";
					fndmgs.EndSearch = false;
					MessagingCenter.Send(fndmgs, UpnpMsg.UPNP_RESP);

					if (CrossConnectivity.Current.IsConnected == true)
					{
						if (deviceLocator == null)
							deviceLocator = new SsdpDeviceLocator();
						deviceLocator.NotificationFilter = "urn:pelrovia-com:device:" + searchcmd;
						// The handler stays attached only for this search and is removed below.
						deviceLocator.DeviceAvailable += upnpType_DeviceAvailable;
						try
						{
							deviceLocator.StartListeningForNotifications();
							// SearchAsync waits 10 seconds; found devices are handled in
							// upnpType_DeviceAvailable as they answer.
							var discoveredDevices = await deviceLocator.SearchAsync(deviceLocator.NotificationFilter, new TimeSpan(0, 0, 10));
						}
						catch (Exception ex)
						{
							// A failed search ends like one that found nothing.
						}

						UpnpMsg.FoundDevice fndmgsc = new UpnpMsg.FoundDevice();
						fndmgsc.DeviceSerial = "";
						fndmgsc.EndSearch = true;
						MessagingCenter.Send(fndmgsc, UpnpMsg.UPNP_RESP);

						deviceLocator.DeviceAvailable -= upnpType_DeviceAvailable;
						deviceLocator.StopListeningForNotifications();
						deviceLocator.Dispose();
						deviceLocator = null;
					}
					else
					{
						UpnpMsg.FoundDevice fndmgsc = new UpnpMsg.FoundDevice();
						// A non-empty serial with EndSearch true is the page's signal that the
						// scan failed.
						fndmgsc.DeviceSerial = "Fail";
						fndmgsc.EndSearch = true;
						MessagingCenter.Send(fndmgsc, UpnpMsg.UPNP_RESP);
					}
					// Clearing the command makes each request run one search, and continue skips
					// the delay before the next pass.
					this.searchcmd = "";
					continue;
				}
				await Task.Delay(100);
			}
		}

		/// <summary>
		/// Runs a 10-second search with the shared locator and its current filter, discarding any
		/// error.
		/// </summary>
		public async void UpnpSearchAsync()
		{
			try
			{
				var discoveredDevices = await deviceLocator.SearchAsync(deviceLocator.NotificationFilter, new TimeSpan(0, 0, 10));
			}
			catch (Exception ex)
			{
				// Ignore failures, just means we don't locate anything in the alloted time.   
			}
		}

		/// <summary>
		/// Turns on Wi-Fi on Android, opens the database in local storage and starts the polling
		/// loop on a thread-pool task.
		/// </summary>
		public App()
		{
			InitializeComponent();
			MainPage = new MasterMenu();
			netvar.SessionID = "";

			if (Device.RuntimePlatform == "Android")
			{
				var wifiservice = DependencyService.Get<IWifiConnect>();
				wifiservice.EnableWifi();
			}

			database = new HelperDatabase(FileSystem.Current.LocalStorage.Path + "/" + dbNAME);
			Task.Run(UpnpTask);
		}

		protected override void OnStart()
		{
		}

		protected override void OnSleep()
		{
			// The flag is cleared before the call, so ClrEmtCurtain runs once per request.
			if (RemoveSSID == true)
			{   // clr wifi ssid
				RemoveSSID = false;
				var wifiservice = DependencyService.Get<IWifiDelete>();
				wifiservice.ClrEmtCurtain();
			}
		}

		protected override void OnResume()
		{
			var wifiservice = DependencyService.Get<IWifiConnect>();
			// Wi-Fi is enabled again only when the platform service reports it off.
			if (wifiservice.ChkEnableWifi() == false)
				wifiservice.EnableWifi();
		}
		// Handle when your app resumes  

		private static  byte[] HexStringToByteArray(string s)
		{
			int numericalValue;
			int highOrder;
			int lowOrder;

			// Two characters make each byte: the first, parsed with a trailing 0, is the high
			// nibble, and the second, parsed with a leading 0, is the low nibble. For example, A5
			// gives 0xA0 + 0x05 = 165. A pair that fails to parse is skipped and that byte stays
			// 0.
			int NumberChars = s.Length;
			if (NumberChars % 2 == 1)
				throw new ArgumentException("Hex string must have even number of characters");
			byte[] bytes = new byte[NumberChars / 2];

			for (int idx = 0; idx < NumberChars; idx += 2)
            {
                try
                {
                    highOrder = Convert.ToInt32((s[idx].ToString() + "0"), 16);
					lowOrder = Convert.ToInt32(("0" + s[idx + 1].ToString()), 16);
					numericalValue = highOrder + lowOrder;
                }
                catch (Exception e)
                {
					continue;
                }

				bytes[idx / 2] = (byte)numericalValue;
			}

			return bytes;
		}

		public static byte AsciiToHex(char InAscii)
		{
			// Characters 0x30 to 0x3F give their low four bits; any other gives low nibble + 9, so
			// 'A' (0x41) and 'a' (0x61) both give 10.
			if ((InAscii & 0xf0) == 0x30)
				return (byte)(InAscii & 0x0f);
			else
				return (byte)((InAscii & 0x0f) + 9);
		}

		public static string ByteArrayToHexString(byte[] bytes)
		{
			string hexstring = "";
			for (int i = 0; i < bytes.Length; i++)
			{
				// X2 writes two uppercase hex digits per byte, so {10, 255} becomes 0AFF.
				hexstring += bytes[i].ToString("X2");
			}
			return hexstring;
		}
	}
}
