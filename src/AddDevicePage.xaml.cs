/*
 * Lists controllers found by a UPnP discovery search and lets the user pick one to add. On
 * appearing, the page subscribes to search responses sent through MessagingCenter, clears the list
 * and sends a start-search command that the App polling loop picks up. Each response goes to the
 * DevSerialResp, EndSearchResp or FailSearchResp setter, which update the nested view model's
 * list, busy flag and progress text. Choosing an item stops the search and builds a device record
 * with a free default name from the row the search stored. It then pushes the edit page for that
 * record.
 */
using System;


using System.Windows.Input;
using Xamarin.Forms;
using System.Collections.Generic;
using RssdpSample;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using Rssdp.Infrastructure;
using Rssdp;
using Plugin.Connectivity;
using System.Runtime.CompilerServices;

namespace CurtainController
{
    public partial class AddDevicePage : ContentPage
    {
        /// <summary>
        /// The view model is static, so the one created by the newest page instance replaces any
        /// earlier one; the message handlers and scan helpers all work through it.
        /// </summary>
        static AddDeviceViewModel AddDevicePageViewModel =null;
        
        public AddDevicePage()
        {
            InitializeComponent();

            AddDevicePageViewModel = new AddDeviceViewModel(this);
            this.BindingContext = AddDevicePageViewModel;

        }

		async void OnListDeviceSelected(object sender, SelectedItemChangedEventArgs e)
        {
            

            if (e.SelectedItem != null)
            {
                var Pages = Navigation.NavigationStack;

                int num = Pages.Count;
                // Skips the work when the edit page is already on top, so a repeated selection
                // event cannot push a second edit page.
                if (Pages[num - 1].GetType() != typeof(EditDevicePage))
                {
                    // Unsubscribing first stops late search responses from adding rows while the
                    // chosen device is being set up.
                    MessagingCenter.Unsubscribe<App.UpnpMsg.FoundDevice>(this, App.UpnpMsg.UPNP_RESP);
                    StopScanDevice();                    

                    WifiDeviceDB devdb = new WifiDeviceDB();
                    string devSerial = ((AddDeviceViewModel.ItemDeviceName)e.SelectedItem).DeviceName;
                    // Counting starts from the row count and increments until no row has the name.
                    // For example, with 2 rows named Controller#1 and Controller#3, it tries
                    // Controller#3, finds it taken, then settles on Controller#4.
                    int num2 = await HelperDatabase.database.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM [WifiDeviceDB]");

                    List<WifiDeviceDB> dev_equal;
                    do
                    {
                        devdb.Name = "Controller#" + (++num2).ToString();
                        dev_equal = await HelperDatabase.database.QueryAsync<WifiDeviceDB>("SELECT * FROM [WifiDeviceDB] WHERE Name=?", devdb.Name);
                    }
                    while (dev_equal.Count != 0);

                    devdb.Serial = devSerial;

                    // Relies on the discovery search having stored a pending row for this serial.
                    List<WifiAddDeviceDB> devadd = await HelperDatabase.database.QueryAsync<WifiAddDeviceDB>("SELECT * FROM [WifiAddDeviceDB] WHERE Serial=?", devSerial);

                    devdb.IpAddr = devadd[0].IpAddr.Substring(7);
                    devdb.IpAddr = devdb.IpAddr.TrimEnd(new char[] { '/' });
                    devdb.Type = devadd[0].Type;            
                    devdb.UUID = devadd[0].UUID;


                    ((ListView)sender).SelectedItem = null;
                    // A record that starts offline is searched for by UUID in the App polling loop
                    // rather than pinged over HTTP.
                    devdb.Online = false;
                    // goto next page to set option
                    
                    await MasterMenu.NavPage.PushAsync(new EditDevicePage(devdb));
                    
                }
            }
		}

        protected override void OnAppearing()
        {

            base.OnAppearing();

			// EndSearch false carries a found serial, or an empty serial meaning the search is
			// still running. EndSearch true with an empty serial ends the search normally, and a
			// non-empty serial with EndSearch true (the App sends Fail when not connected) marks a
			// failure.
			MessagingCenter.Subscribe<App.UpnpMsg.FoundDevice>(this, App.UpnpMsg.UPNP_RESP, (sender) =>
			{
                if (sender.EndSearch == false)
				{
					DevSerialResp = sender.DeviceSerial;
                    EndSearchResp = sender.EndSearch;
				}
                else
                {
                    if (sender.DeviceSerial.Length == 0)
                    {
                        EndSearchResp = sender.EndSearch;
                    }
                    else
                    {
                        FailSearchResp = true;
                    }
                }
			});

            AddDevicePageViewModel.itemDeviceName.Clear();
			StartScanDevice();

            // After 15 seconds, if the search has not ended and nothing was found, connectivity is
            // checked. Returning false makes the timer fire only once.
            Device.StartTimer(new TimeSpan(0, 0, 15), () =>
			{
                if (!endsearch )
                {
                    if (FoundDev == 0)
                        FailSearchClose();
                }
                return false;
			});
        }


        async void FailSearchClose()
        {
            // Closes the app only when there is no connection; otherwise the search is left to
            // finish on its own.
            if (!CrossConnectivity.Current.IsConnected)
            {
                await DisplayAlert("Error", "Please check wifi connectivity.\nApplication will close now.", "ok");
                DependencyService.Get<IFileHelper>().CloseApp();
            }

        }


        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            MessagingCenter.Unsubscribe<App.UpnpMsg.FoundDevice>(this, App.UpnpMsg.UPNP_RESP);

			StopScanDevice();
            // Marking the search ended keeps the pending 15-second timer from acting after the
            // page is gone.
            endsearch = true;
                        
        }

		public string DevSerialResp
		{
			set
			{
                // Empty serials only report search status, so they add no row.
                if (value.Length == 0 ) return;
                AddDevicePageViewModel.itemDeviceName.Add(new AddDeviceViewModel.ItemDeviceName()
				{
					DeviceName = value
				});
                // FoundDev becomes 1 once any serial has been listed; StartScanDevice resets it to
                // 0.
                FoundDev = 1;
            }
		}
        bool endsearch = false;

		public bool EndSearchResp
		{
			get { return endsearch; }
			set
			{
                endsearch = value;
				// The page stays busy until a response marks the search as ended.
				AddDevicePageViewModel.IsBusy = !value;

                // When the search ends with devices listed, the last progress text is kept.
                if (endsearch)
                {
                    if (FoundDev == 0)
                    {
                        AddDevicePageViewModel.Progress = "Not found any device";
                    }
                }
                else
                {
                    if (FoundDev == 0)
                    {
                        AddDevicePageViewModel.Progress = "Scanning device ...";
                    }
                    else
                    {
                        AddDevicePageViewModel.Progress = "Select device to add";
                    }

                }
			}

		}

        bool failsearch = false;

        public bool FailSearchResp
        {
            get { return failsearch; }
            set
            {
                failsearch = value;
                if (failsearch)
                {

                    AddDevicePageViewModel.Progress = "Error:Please check wifi connection!!!";

                    AddDevicePageViewModel.IsBusy = false;
                    // Sets the field directly rather than through EndSearchResp, so that setter's
                    // progress logic cannot replace the error text.
                    endsearch = true;
                }

            }

        }
		class AddDeviceViewModel : INotifyPropertyChanged
		{
			AddDevicePage parentPage;

			public class ItemDeviceName
			{
				public string DeviceName { set; get; }
			}

			public ObservableCollection<ItemDeviceName> itemDeviceName { get; private set; }


            bool busy;
			string progressDisplay = "";

			public AddDeviceViewModel(AddDevicePage parent) 
			{
				parentPage = parent;

				OnScanDeviceCommand = new Command(OnScanDevice);

				itemDeviceName = new ObservableCollection<ItemDeviceName>();

			}

            public ICommand OnScanDeviceCommand { get; }

			void OnScanDevice()
			{
                // Ignores the command while a scan is running; otherwise the list is cleared and a
                // new scan is requested through the page.
                if (IsBusy) return;
                itemDeviceName.Clear();

                parentPage.StartScanDevice();

			}


			public bool IsBusy {
				get { return busy; }
				set { busy = value; OnPropertyChanged("IsBusy"); }
			}

			public string Progress {
				get { return progressDisplay; }
				set { progressDisplay = value; OnPropertyChanged("Progress"); }
			}

            string devName = "";

            public string DevName {
                get { return devName; }
                set { devName = value; OnPropertyChanged("DevName"); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            void OnPropertyChanged([CallerMemberName] string propertyName = "")
            {
                var changed = PropertyChanged;
                if (changed == null)
                    return;

                changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
		}

        /// <summary>
        /// Shared by all page instances: 0 until a serial arrives, reset by each new scan.
        /// </summary>
        static int FoundDev = 0;

        private void StartScanDevice()
        {

             AddDevicePageViewModel.IsBusy = true;
            FoundDev = 0;

            // The App handler stores this device type as its pending search command, and its loop
            // turns that into one SSDP search.
            MessagingCenter.Send<App.UpnpMsg.StartSearch>(new App.UpnpMsg.StartSearch()
            {
                DeviceType = "EMT_Curtain:1"
            }, App.UpnpMsg.UPNP_CMD);

        }
        private void StopScanDevice()
		{
			// An empty device type clears the App's pending search command.
			MessagingCenter.Send<App.UpnpMsg.StartSearch>(new App.UpnpMsg.StartSearch()
			{
				DeviceType = ""
			}, App.UpnpMsg.UPNP_CMD);
        }
		private void CheckScanDevice()
		{
			// Asks the App whether its locator is searching; it answers with an empty-serial
			// response whose EndSearch flag gives the state.
			MessagingCenter.Send<App.UpnpMsg.StartSearch>(new App.UpnpMsg.StartSearch()
			{
				DeviceType = "chk"
			}, App.UpnpMsg.UPNP_CMD);
        }

    }

}
