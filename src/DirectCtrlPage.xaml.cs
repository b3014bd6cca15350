/*
 * A Xamarin.Forms page that gets the phone onto a curtain device's own Wi-Fi network so the device
 * can be controlled directly. On Android, OnAppearing subscribes to SSID messages, feeds each one
 * into the view model's AddSSID setter and starts a scan. Picking a list entry connects to that
 * network and pushes CurtainDirectCtrl. On iOS the page pushes CurtainDirectCtrl straight away and
 * asks the user to join the network in settings; when the user comes back, it waits for
 * connectivity after a reboot and replaces the master menu's detail page. GoDeep tells OnAppearing
 * and OnDisappearing that a deeper page was pushed, and App.PauseMain stays set while this page is
 * in use.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;

using Plugin.Connectivity;

namespace CurtainController
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DirectCtrlPage : ContentPage
    {
		class DirectCtrlViewModel : INotifyPropertyChanged
		{
			public ObservableCollection<ItemSSID> itemSSID { get; } = new ObservableCollection<ItemSSID>();

			string wifiSSID = "";
			/// <summary>
			/// Acts as a write-only sink, since the getter always returns an empty string. The
			/// setter drops duplicates, names without the device prefix and the last rebooted
			/// device. It clears IsBusy for every value, even empty or rejected ones, so the first
			/// scan result hides the busy indicator.
			/// </summary>
			public string AddSSID {
				get {
					return "";
				}
				set {
					if(value != "") {
						foreach (ItemSSID ssid in itemSSID) {
							if(ssid.WifiSSID == value) {
								return;
							}
						}
						// Only the first 11 characters are compared, so any SSID that shares that
						// prefix is accepted.
						if(String.Compare(value, 0, "JALNENOR_Curtain", 0, 11) == 0) {
							if (App.LastDevReboot.Length != 0) {
								// adding SSID, skip the device that was rebooted last
								if(String.Compare(App.LastDevReboot, value) != 0) {
									itemSSID.Add(new ItemSSID {
										WifiSSID = value
									});
								}
							} else {
								itemSSID.Add(new ItemSSID {
									WifiSSID = value
								});
							}
						}
					}

					IsBusy = false;
				}
			}
			public string WifiSSID {
				get {
					return wifiSSID;
				}
				set {
					wifiSSID = value;
					OnPropertyChanged();
				}
			}

			bool busy;
			public bool IsBusy
			{
				get { return busy;}
				set {
					busy = value;
					OnPropertyChanged();
				}
			}

			bool delay;
			public bool IsDelay
			{
				get { return delay; }
				set {
					delay = value;
					OnPropertyChanged();
				}
			}

			public ICommand OnScanWifiCommand { get; }
			public void OnScanWifi()
			{
				// Both timers return false and so fire once. At 10 s the scan is repeated only if
				// no SSID message has cleared IsBusy yet, and at 20 s busy is cleared regardless.
				itemSSID.Clear();
				DependencyService.Get<IWifiScan>().ScanWifiNetworks();
				IsBusy = true;
				Device.StartTimer(new TimeSpan(0,0,20), () => {
					// stop wifi scan
					IsBusy = false;
					return false;
				});
				Device.StartTimer(new TimeSpan(0, 0, 10), () => {
					// retry wifi scan
					if (IsBusy) {
		                DependencyService.Get<IWifiScan>().ScanWifiNetworks();
		            }
					return false;
				});
			}

			public DirectCtrlViewModel()
			{
				OnScanWifiCommand = new Command(OnScanWifi);
			}

			public event PropertyChangedEventHandler PropertyChanged;
			/// <summary>
			/// CallerMemberName supplies the calling property's name, so setters pass no argument.
			/// </summary>
			void OnPropertyChanged([CallerMemberName] string propertyName = "")
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}

			public class ItemSSID
			{
				public string WifiSSID { set; get; }
			}
		}

		/// <summary>
		/// Static, so each new page replaces the view model that OnAppearing reads back.
		/// </summary>
		static DirectCtrlViewModel DirectCtrlPageViewModel = null;

		/// <summary>
		/// Set to 1 when this page pushes CurtainDirectCtrl. The iOS first-visit branch returns
		/// before the reset at the end of OnAppearing, so the next appearance takes the return
		/// path.
		/// </summary>
		public int GoDeep = 0;

		public DirectCtrlPage()
        {
            InitializeComponent();
			DirectCtrlPageViewModel = new DirectCtrlViewModel();
			BindingContext = DirectCtrlPageViewModel;
		}

		// IWifiActivity.OnSsidUpdateMessager for Android
		async protected override void OnAppearing()
		{
			base.OnAppearing();

			App.PauseMain = true;
			if (Device.RuntimePlatform == Device.iOS) {
				if (GoDeep == 0) {
					// First time on this page, ask to connect to the device wifi
					bool goOn = await DisplayAlert("Info", "Select \"Setting Page\" redirect to WIFI setting page and connect to JALNENOR_Curtain which you want to control.\n Select \"Continue\" if you already connect to JALNENOR_Curtain.", "Continue", "Setting Page");
					GoDeep = 1;
					// Go to control direct wifi command page
					await Navigation.PushAsync(new CurtainDirectCtrl("JALNENOR_Curtain"));
					// The settings redirect runs after the push, so the control page is already on
					// the stack when the user comes back.
					if (goOn == false) {
						DependencyService.Get<IWifiRedirect>().RedirectToWifiSetting();
					}
					return;
				} else {
					if(App.LastDevReboot.Length == 0) {
		            	// non-reboot ShowAlert
		                if (await DisplayAlert("Info", "Please disconnect JALNENOR_Curtain wifi SSID and connect back to your own wifi network.", "Cancel", "Setting Page") == false) {
		                    DependencyService.Get<IWifiRedirect>().RedirectToWifiSetting();
		                }
					} else {
						// process reboot
						DirectCtrlViewModel thispage = DirectCtrlPageViewModel;
						thispage.IsDelay = true;
						// iOS require delay show alert after device reboot
			            await Task.Delay(3000);
						// Polls every 100 ms, with no upper bound, until connectivity reports a
						// connection. IsDelay stays true for the whole wait.
						while(!Plugin.Connectivity.CrossConnectivity.Current.IsConnected) {
							// Waiting until connected
							await Task.Delay(100);
						}
						thispage.IsDelay = false;
						thispage = null;
			        }
					// go out wifi chk page anyway
					App.LastDevReboot = "";
					App.PauseMain = false;
					Page detailPage = new MasterMenuDetail();
					detailPage.Title = "Curtain Controller";
					MasterMenu Master = (MasterMenu)Application.Current.MainPage;
					MasterMenu.NavPage = new NavigationPage(detailPage);
					Master.Detail = MasterMenu.NavPage;
				}
			} else if (Device.RuntimePlatform == Device.Android) {
				// Android need auto created device Access Point
				DirectCtrlViewModel thispage = DirectCtrlPageViewModel;
				// The subscription is keyed to this page and removed in OnDisappearing, so
				// appearing again does not stack up handlers.
				MessagingCenter.Subscribe<Messages.SsidMessage>(this, Messages.AppSsidMessage, sender => {
					thispage.AddSSID = sender.SsidName;
                });

				thispage.OnScanWifi();
			}
			// Reset deep flag
			GoDeep = 0;
		}

		async protected override void OnDisappearing() {
			base.OnDisappearing();

			App.LastDevReboot = "";		// clear when leaving this wifi chk page

			// Skipped while a deeper page is pushed, so navigating into control keeps main paused
			// and shows no disconnect prompt.
			if (GoDeep == 0) {
				App.PauseMain = false;
				if (Device.RuntimePlatform == Device.iOS) {
					await DisplayAlert("Info", "Please disconnect JALNENOR_Curtain wifi SSID and connect back to your own wifi network.", "ok");
				}
            }

			if(Device.RuntimePlatform == Device.Android) {
				DependencyService.Get<IWifiScan>().StopScanWifi();
				MessagingCenter.Unsubscribe<Messages.SsidMessage>(this, Messages.AppSsidMessage);
			}
		}

		/// <summary>
		/// Rebuilds the detail page instead of popping, and returning true stops the default back
		/// navigation.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			Page detailPage = new MasterMenuDetail();
			detailPage.Title = "Curtain Controller";
			MasterMenu Master = (MasterMenu)Application.Current.MainPage;
			MasterMenu.NavPage = new NavigationPage(detailPage);
			Master.Detail = MasterMenu.NavPage;
			return true;
		}

		async void OnListSsidSelected(object sender, SelectedItemChangedEventArgs e) {

			// The check on the top of the stack stops a second CurtainDirectCtrl from being
			// pushed. Clearing the selection below fires this handler again with a null item,
			// which the null check ignores.
			if(e.SelectedItem != null &&
			   Navigation.NavigationStack[Navigation.NavigationStack.Count-1].GetType() != typeof(CurtainDirectCtrl)) {
				GoDeep = 1;
				// Flag process Last Device Reboot
				App.RemoveSSID = true;
				var SsidName = (e.SelectedItem as DirectCtrlViewModel.ItemSSID).WifiSSID;
				DependencyService.Get<IWifiConnect>().ConnectWifi(SsidName);
				((ListView)sender).SelectedItem = null;

				// Go to control direct wifi command page
		        await Navigation.PushAsync(new CurtainDirectCtrl(SsidName));
            }
		}
	}
}
