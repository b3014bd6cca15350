/*
 * Shows a curtain device's name and version text, and updates the device's firmware and WIFI
 * images. The constructor binds a nested view model whose properties notify the UI, and stores
 * that view model in a static field that the handlers read back. OnAppearing has the view model
 * query the device for its versions, which are written back as numbers into the page's public
 * fields, and pops the page if that fails. OnFwUpdate compares those numbers with a version reply
 * from the server, then for each newer image downloads it, uploads it to the device and polls
 * until the device answers again.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Connectivity;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace CurtainController
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DeviceSettingPage : ContentPage
	{
		private class DeviceSettingPageViewModel : INotifyPropertyChanged
		{
			private DeviceSettingPage parentPage;
			private String devName;
			private String fwVer;
			private String wifiVer;
			private Boolean busy;

			public DeviceSettingPageViewModel(DeviceSettingPage parent)
			{
				this.parentPage = parent;
				// Sets the flag that OnAppearing checks before requesting versions; nothing shown
				// clears it, so every appearance requests them again.
				this.parentPage.ReqVer = 1;
			}

			/// <summary>
			/// Makes up to three requests with a 5 timeout each and returns 1 on a well-formed
			/// reply or -1 otherwise. A reply such as "FW:1.23,WIFI:1x2.05" gives FwVer 1*100+23 =
			/// 123, WifiPingpong '1' from index 13, and WifiVer 2*100+05 = 205.
			/// </summary>
			public async Task<Int32> WaitReqVersion()
			{
				CurtainConnect connect;
				Int32 ret, i = 3;

				connect = new CurtainConnect();
				this.IsBusy = true;

				while (i != 0)
				{
					ret = await connect.SendReq("http://" + this.parentPage.DevIP + "/GetVer.cgi?", 5);
					if (ret > 0)
					{
						// A reply that arrives but has the wrong layout shows an alert and stops
						// retrying at once.
						if (String.Compare(connect.RxData, 0, "FW:", 0, 3) == 0 &&
							String.Compare(connect.RxData, 7, ",WIFI:", 0, 6) == 0)
						{
							this.FirmwareVer = connect.RxData.Substring(3, 4);
							this.parentPage.FwVer = Convert.ToInt16(connect.RxData.Substring(3, 1)) * 100;
							this.parentPage.FwVer += Convert.ToInt16(connect.RxData.Substring(5, 2));

							this.WifiVer = connect.RxData.Substring(15, 4);
							this.parentPage.WifiPingpong = connect.RxData[13];
							this.parentPage.WifiVer = Convert.ToInt16(connect.RxData.Substring(15, 1)) * 100;
							this.parentPage.WifiVer += Convert.ToInt16(connect.RxData.Substring(17, 2));

							this.IsBusy = false;
							return 1;
						}
						else
						{
							await this.parentPage.DisplayAlert("Error", "Operation Error", "OK");
							break;
						}
					}

					i--;
				}

				// i reaches zero only when all three attempts returned nothing positive; a
				// malformed reply leaves i nonzero, so only the earlier alert shows.
				if (i == 0)
					await this.parentPage.DisplayAlert("Error", "Can't connect to device", "OK");

				// The setters add labels, so after a failure the text shows just the label with no
				// version.
				this.FirmwareVer = "";
				this.WifiVer = "";
				this.IsBusy = false;
				return -1;
			}
			public String DeviceName
			{
				set { devName = value; OnPropertyChanged(); }
				get { return devName; }
			}
			public String FirmwareVer
			{
				// The getter returns the labelled text, not the raw version string.
				set { fwVer = "Firmware Version : " + value; OnPropertyChanged(); }
				get { return fwVer; }
			}
			public String WifiVer
			{
				set { wifiVer = "WIFI Version : " + value; OnPropertyChanged(); }
				get { return wifiVer; }
			}
			public Boolean IsBusy
			{
				set { busy = value; OnPropertyChanged(); }
				get { return busy; }
			}
			public event PropertyChangedEventHandler PropertyChanged;
			/// <summary>
			/// CallerMemberName supplies the setter's property name, so the matching binding
			/// refreshes.
			/// </summary>
			private void OnPropertyChanged([CallerMemberName] string propertyName = "")
			{
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Static, so each new page replaces the view model that every instance's handlers use.
		/// </summary>
		private static DeviceSettingPageViewModel DeviceSettingPageView;
		private String DevIP;

		public Int32 ReqVer;
		/// <summary>
		/// Versions are encoded as major*100 + minor, matching how the server's three-digit
		/// versions are compared.
		/// </summary>
		public Int32 FwVer, WifiVer;
		/// <summary>
		/// Taken from the device reply and inserted into the WIFI image file name, so it picks
		/// which image is downloaded.
		/// </summary>
		public Char WifiPingpong = '1';

		public DeviceSettingPage(String devName, String devIP)
		{
			InitializeComponent();
			this.DevIP = devIP;
			DeviceSettingPageView = new DeviceSettingPageViewModel(this);
			this.BindingContext = DeviceSettingPageView;
			DeviceSettingPageView.DeviceName = devName;
		}

		/// <summary>
		/// The page removes itself when the version request fails, so it never stays open without
		/// version data.
		/// </summary>
		protected async override void OnAppearing()
		{
			base.OnAppearing();

			if (this.ReqVer == 1)
			{
				if (await DeviceSettingPageView.WaitReqVersion() == -1)
				{
					await this.Navigation.PopAsync();
				}
			}
		}

		/// <summary>
		/// On Android, the WIFI status subscription is dropped before the SSID page is pushed; iOS
		/// goes straight to the password page with an empty first argument.
		/// </summary>
		void OnConfigClicked(object sender, EventArgs e)
		{
			if (Device.RuntimePlatform == "Android")
			{
				MessagingCenter.Unsubscribe<Messages.WifiStatMessage>(this, Messages.AppWifiStatMessage);
				DependencyService.Get<IWifiConnect>().UnRegistMsg();
			}
			if (Device.RuntimePlatform == "Android")
			{
				MasterMenu.NavPage.PushAsync(new ConfigSsidPage(this.DevIP));
			}
			else if (Device.RuntimePlatform == "iOS")
			{
				MasterMenu.NavPage.PushAsync(new ConfigWifiPasswdPage("", this.DevIP));
			}
		}
		async void OnFwUpdate(object sender, EventArgs e)
		{
			ServerConnect connect;
			CurtainConnect devConnect;
			Int32 ret = 0;
			WifiDeviceDB DevDb;
			DeviceSettingPage.DeviceSettingPageViewModel vm;
			List<WifiDeviceDB> Devs;

			connect = new ServerConnect();

			vm = DeviceSettingPageView;

			// The device's Type from its stored row forms the server paths; a name with no row
			// stops the update.
			Devs = HelperDatabase.database.QueryAsync<WifiDeviceDB>(
				"SELECT * FROM [WifiDeviceDB] WHERE Name=?", vm.DeviceName).Result;
			if (Devs.Count == 0)
			{
				await this.DisplayAlert("Error", "Internal error", "ok");
				return;
			}
			DevDb = Devs[0];

			vm.IsBusy = true;

			// A reply such as "FW_V123,20480:WIFI_V205,10240" gives fwVer 123 and FwFileSize 20480
			// (index 8 up to the colon at 13). FwIndex 13+7 = 20 points at "205", giving WifiFile
			// "WIFI1_V205.bin". FwIndex 24 then gives WifiFileSize 10240.
			ret = await connect.SendReq("/firmware/" + DevDb.Type + "/chkFwVer.php", 15);
			if (ret > 0 && String.Compare(connect.RxData, 0, "FW_V", 0, 4) == 0)
			{
				Int32 fwVer;
				Int32 FwIndex, WifiIndex;
				Int32 WifiVer;
				String WifiFile;
				Int32 FwFileSize;
				Int32 WifiFileSize;
				String FwFileName;

				fwVer = Convert.ToInt16(connect.RxData.Substring(4, 3));

				FwIndex = connect.RxData.IndexOf(':');
				WifiIndex = connect.RxData.IndexOf("WIFI_V");
				if (FwIndex == -1 || WifiIndex == -1)
				{
					await this.DisplayAlert("Error", "Data error", "ok");
					vm.IsBusy = false;
					return;
				}

				FwFileSize = Convert.ToInt32(connect.RxData.Substring(8, FwIndex - 8));

				// This offset is counted from the colon, so it assumes "WIFI_V" starts right after
				// it.
				FwIndex += "WIFI_V".Length + 1;
				WifiVer = Convert.ToInt16(connect.RxData.Substring(FwIndex, 3));

				WifiFile = "WIFI" + this.WifiPingpong + "_V" + connect.RxData.Substring(FwIndex, 3) + ".bin";

				FwIndex += 4;
				WifiFileSize = Convert.ToInt32(connect.RxData.Substring(FwIndex));

				// An update is offered only when at least one server version is higher than the
				// device's.
				if (this.FwVer >= fwVer && this.WifiVer >= WifiVer)
				{
					await this.DisplayAlert("Success", "You're currently update firmware version", "ok");
					vm.IsBusy = false;
					return;
				}

				if (this.FwVer < fwVer)
				{
					if (await this.DisplayAlert("Info",
						"Firmware version " + (fwVer / 100).ToString() + "." + (fwVer % 100).ToString() + 
						" available to update\n", "Update", "Cancel"))
					{
						FwFileName = "FW_V" + connect.RxData.Substring(4, 3) + ".bin";
						ret = await connect.Download(FwFileName, 
											  	     "/firmware/" + DevDb.Type + "/" + FwFileName, 15);
						// The downloaded byte count must equal the size the server advertised.
						if (FwFileSize == ret)
						{
							if (await this.DisplayAlert("Confirm", "Please confirm to update firmware\n", "Confirm", "Cancel"))
							{
								devConnect = new CurtainConnect();
								ret = await devConnect.Upload(this.DevIP, "/updatehostfw.cgi", FwFileName, 30);
								if (ret > 0)
								{
									Int32 Start, End;

									// The device reply must contain "Upload success:" followed by
									// a byte count that matches the file size; otherwise ret is
									// set to 0 and reported below.
									Start = devConnect.RxData.IndexOf("Upload success:");
									if (Start == -1)
									{
										ret = 0;
									}
									else
									{
										Start += "Upload success:".Length;
										End = devConnect.RxData.IndexOf("</", Start);
										if (Convert.ToInt32(devConnect.RxData.Substring(Start, End - Start)) != FwFileSize)
										{
											ret = 0;
										}
										else
										{
											// After a 3-second pause, the device is polled up to
											// eight times until a reply starts with "NACK". i
											// reaches 0 only if no poll matched.
											await Task.Delay(3000);

											Int32 i;

											for (i = 8; i > 0; i--)
											{
												ret = await devConnect.SendReq("http://" + this.DevIP +"/HttpCmd.cgi", 5);
												if (ret > 0 &&
													String.Compare(devConnect.RxData, 0, "NACK", 0, 4) == 0)
													break;
											}
											if (i == 0)
											{
												await this.DisplayAlert("Error", "Update firmware fail!!!", "ok");
												vm.IsBusy = false;
												return;
											}
											await this.DisplayAlert("Success", "Update firmware success", "ok");
										}
									}
								}
								// Catches a failed upload, a missing success marker and a size
								// mismatch alike. Declining the confirmation skips this and goes
								// on to the WIFI check.
								if (ret <= 0)
								{
									await this.DisplayAlert("Error", "Update firmware fail!!!", "ok");
									vm.IsBusy = false;
									return;
								}
							}
						}
						else
						{
							await this.DisplayAlert("Error", "Download firmware file fail!!!", "ok");
							vm.IsBusy = false;
							return;
						}
					}
				}

				// Runs whether the firmware step was done, declined or not needed.
				if (this.WifiVer < WifiVer)
				{
					if (await this.DisplayAlert("Info",
						"WIFI version " + (WifiVer / 100).ToString() + "." + (WifiVer % 100).ToString() +
						" available to update\n", "Update", "Cancel"))
					{
						// Uses the file name built from WifiPingpong and the server's WIFI
						// version.
						ret = await connect.Download(WifiFile, "/firmware/" + DevDb.Type + "/" + WifiFile, 15);
						if (WifiFileSize == ret)
						{
							if (await this.DisplayAlert("Confirm", "Please confirm to update WIFI\n", "Confirm", "Cancel"))
							{
								devConnect = new CurtainConnect();
								// Goes to a different device endpoint than the firmware image,
								// with the same 30 timeout.
								ret = await devConnect.Upload(this.DevIP, "/updatefirmware.cgi", WifiFile, 30);
								if (ret > 0)
								{
									Int32 Start, End;

									Start = devConnect.RxData.IndexOf("Upload success:");
									if (Start == -1)
									{
										ret = 0;
									}
									else
									{
										Start += "Upload success:".Length;
										End = devConnect.RxData.IndexOf("</", Start);
										if (Convert.ToInt32(devConnect.RxData.Substring(Start, End - Start)) != WifiFileSize)
										{
											ret = 0;
										}
										else
										{
											await Task.Delay(3000);

											Int32 i;
											for (i = 8; i > 0; i--)
											{
												// The same readiness poll as for the firmware, with
												// eight attempts after a 3-second pause.
												ret = await devConnect.SendReq("http://" + this.DevIP + "/HttpCmd.cgi", 5);
												if (ret > 0 &&
													String.Compare(devConnect.RxData, 0, "NACK", 0, 4) == 0)
													break;
											}
											if (i == 0)
											{
												await this.DisplayAlert("Error", "Update WIFI fail!!!", "ok");
												vm.IsBusy = false;
												return;
											}
											await this.DisplayAlert("Success", "Update WIFI success", "ok");
										}
									}
								}
								if (ret <= 0)
								{
									await this.DisplayAlert("Error", "Update WIFI fail!!!", "ok");
									vm.IsBusy = false;
									return;
								}
							}
						}
						else
						{
							await this.DisplayAlert("Error", "Download WIFI file fail!!!", "ok");
							vm.IsBusy = false;
							return;
						}
					}
				}
			}
			else
			{
				await this.DisplayAlert("Error", "Can't connect to server", "ok");
			}

			// Reached after a server failure or after both steps finish or are declined; this
			// clears the busy flag on those paths.
			vm.IsBusy = false;
		}
		async void OnCancelClicked(object sender, EventArgs e)
		{
			// Leaves the page without changing the device.
			await Navigation.PopAsync();
		}
	}
}
