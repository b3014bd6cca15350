/*
 * Shows the stored Wi-Fi devices as a list, rebuilt from the local database when the page appears
 * and on each UPnP status message while it is shown. The page holds two int flags that the view
 * model's refresh uses: updatelock is set for the length of a refresh, and a status message
 * arriving meanwhile only sets pending, so the running refresh reloads once more instead of
 * starting another. Selecting a row opens that device's edit page, a row's Control button opens
 * its control page when the device is online, and the back button swaps the menu's detail for a
 * new main page.
 */
using Rssdp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Runtime.CompilerServices;

namespace CurtainController
{
    public partial class DeviceManager : ContentPage
    {
        /// <summary>
        /// Static, so a newer DeviceManager replaces the view model that an older instance's
        /// handlers also use.
        /// </summary>
        static DeviceManagerViewModel DeviceManagerPageViewModel;
        /// <summary>
        /// updatelock is 1 only while RefreshDevCmd runs; pending is 1 when a status message came
        /// in during that run and is reset by the refresh loop.
        /// </summary>
        public int updatelock=0, pending=0;

        public DeviceManager()
        {
            InitializeComponent();
                DeviceManagerPageViewModel = new DeviceManagerViewModel(this);
                BindingContext = DeviceManagerPageViewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Subscribed on each appearance and removed in OnDisappearing, so status messages only
            // reach this page while it is shown.
            MessagingCenter.Subscribe<App.UpnpMsg.StatusChange>(this, App.UpnpMsg.UPNP_STAT, (sender) =>
            {
                if (updatelock > 0)
                {
                    pending = 1;
                }
                else
                {
                    DeviceManagerPageViewModel.RefreshDevCmd();
                }
            });

                    // Loads the list at once instead of waiting for the first status message.
                    DeviceManagerPageViewModel.RefreshDevCmd();
        }

        /// <summary>
        /// Control doubles as the state that ControlDev checks: only the text "Control" lets the
        /// button open the control page, so offline rows do nothing when tapped.
        /// </summary>
        void ChangeControlButton(WifiDeviceData devdata)
        {
            if (!devdata.Online)
            {
                devdata.Color = "White";
                devdata.Control = "Offline";
            }
            else
            {
                devdata.Color = "LightGray";
                devdata.Control = "Control";
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<App.UpnpMsg.StatusChange>(this, App.UpnpMsg.UPNP_STAT);
        }

        async void OnItemAdded(object sender, EventArgs e)
        {
            await MasterMenu.NavPage.PushAsync(new AddDevicePage());
        }

        async void OnListItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // A null item comes from the SelectedItem reset below; the stack check stops a second
            // EditDevicePage from being pushed over one already on top.
            if ((e.SelectedItem != null) && (Navigation.NavigationStack[Navigation.NavigationStack.Count - 1].GetType() != typeof(EditDevicePage)))
            {
                WifiDeviceData item = (WifiDeviceData)e.SelectedItem;
                // Reads the row fresh from the database by serial and expects at least one match,
                // since devdb[0] is used.
                List<WifiDeviceDB> devdb = await HelperDatabase.database.QueryAsync<WifiDeviceDB>("SELECT * FROM [WifiDeviceDB] WHERE Serial=?", item.Serial);

                ((ListView)sender).SelectedItem = null;

                // to prevent delay in updating icon
                devdb[0].Online = true;

                await MasterMenu.NavPage.PushAsync(new EditDevicePage(devdb[0]));
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true stops the default back action; the menu gets a fresh NavigationPage
            // rooted at the main page instead.
            Page navpage = new MasterMenuDetail();
            navpage.Title = "Curtain Controller";
            MasterMenu menu = (MasterMenu)Application.Current.MainPage;
            MasterMenu.NavPage = new NavigationPage(navpage);
            menu.Detail = MasterMenu.NavPage;

            return true;
        }

        class DeviceManagerViewModel : INotifyPropertyChanged
        {
            DeviceManager parentPage;

            public DeviceManagerViewModel(DeviceManager parent)
            {
                parentPage = parent;
                RefreshDevCommand = new Command(RefreshDevCmd);

                itemDevData = new ObservableCollection<WifiDeviceData>();
            }

            public ObservableCollection<WifiDeviceData> itemDevData { get; set; }

            public ICommand RefreshDevCommand { get; }
            /// <summary>
            /// Blocks on the query's Result, so the list is complete when this returns. Each pass
            /// clears and refills the collection in name order; if a message set pending during a
            /// pass, pending is cleared and the loop runs again, so two messages during one pass
            /// still give just one extra pass.
            /// </summary>
            public void RefreshDevCmd()
            {
                parentPage.updatelock = 1;
                do
                {
                    itemDevData.Clear();

                    var devdb = HelperDatabase.database.QueryAsync<WifiDeviceDB>($"SELECT * FROM [WifiDeviceDB] ORDER BY Name");
                    foreach (var dev in devdb.Result)
                    {
                        var devdata = new WifiDeviceData();
                        devdata.ID = dev.ID;
                        devdata.Name = dev.Name;
                        devdata.Serial = dev.Serial;
                        devdata.IpAddr = dev.IpAddr;
                        devdata.Type = dev.Type;
                        devdata.Online = dev.Online;

                        parentPage.ChangeControlButton(devdata);

                        itemDevData.Add(devdata);
                    }

                    if (parentPage.pending == 0)
                        break;
                    else
                        parentPage.pending = 0;

                } while (true);
                parentPage.updatelock = 0;
            }

            /// <summary>
            /// Each get builds a new Command; its parameter is the tapped row's WifiDeviceData, and
            /// AddedDevControl is pushed only when that page is not already on top of the stack.
            /// </summary>
            public Command ControlDev
            {
                get { return new Command((p) =>
                        {
                            var item = (WifiDeviceData)p;
                            if (string.Compare(item.Control, "Control") == 0)
                            {
                                if (parentPage.Navigation.NavigationStack[parentPage.Navigation.NavigationStack.Count - 1].GetType() != typeof(AddedDevControl))
                                    parentPage.Navigation.PushAsync(new AddedDevControl(item));
                            }
                        });
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            void OnPropertyChanged([CallerMemberName]string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }


}
