/*
 * Edits one stored Wi-Fi device record in a Xamarin.Forms page. The constructor puts the record in
 * a static field before building the view model, whose property initializers copy from it, and
 * binds that model to the page. Save copies the edited name back, probes the device over HTTP to
 * set Online, inserts or updates the row, then closes the page. Delete removes the device and its
 * group links, and Cancel just closes the page.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CurtainController
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditDevicePage : ContentPage
    {
        private static EditDevicePageViewModel EditDevicePageView;
        /// <summary>
        /// Shared by the page and the view model's initializers, so it must be assigned before the
        /// view model is created.
        /// </summary>
        static WifiDeviceDB DeviceDB;
        class EditDevicePageViewModel : INotifyPropertyChanged
        {
            bool busy;

            /// <summary>
            /// These initializers read DeviceDB once at construction; only Name is written back on
            /// save.
            /// </summary>
            public string Name { get; set; } = DeviceDB.Name;
            public string Serial { get; set; } = DeviceDB.Serial;
            public string Type { get; set; } = DeviceDB.Type;
            public string IpAddr { get; set; } = DeviceDB.IpAddr;
            public string UUID { get; set; } = DeviceDB.UUID;
            public bool ShowDel { get; set; } = DeviceDB.Online;

            public EditDevicePageViewModel()
            {
            }

            /// <summary>
            /// The only property here that raises a change notification when set.
            /// </summary>
            public bool IsBusy
            {
                get { return busy; }
                set
                {
                    busy = value;
                    OnPropertyChanged("IsBusy");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public void TrigPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public EditDevicePage(WifiDeviceDB deviceDB)
        {
            DeviceDB = deviceDB;
            InitializeComponent();
            EditDevicePageView = new EditDevicePageViewModel();
            BindingContext = EditDevicePageView;
        }

        async void OnSaveClicked(object sender, EventArgs e)
        {
            EditDevicePageViewModel data = EditDevicePageView;
            DeviceDB.Name = data.Name;
            data.IsBusy = true;

            // Names longer than 16 characters are cut, e.g. 20 characters keep the first 16.
            if (DeviceDB.Name.Length > 16)
                DeviceDB.Name = DeviceDB.Name.Substring(0,16);
            // Reset first so any failed or unexpected reply leaves the device offline.
            DeviceDB.Online = false;
            CurtainConnect wifi = new CurtainConnect();

            int ret = await wifi.SendReq("http://" + DeviceDB.IpAddr + "/HttpCmd.cgi",5);
            if (ret > 0)
            {
                // Online only if the reply's first four characters are "NACK"; any other reply
                // forces ret to 0, which shows the offline alert.
                if (String.Compare(wifi.RxData, 0, "NACK", 0, 4) == 0)
                {
                    DeviceDB.Online = true;
                }
                else
                    ret = 0;
            }
            if (ret <= 0)
                await DisplayAlert("Info", "Device is offline", "ok");

            // An ID of 0 marks a record not yet stored, so it is inserted rather than updated.
            if (DeviceDB.ID == 0)
                await HelperDatabase.database.InsertAsync(DeviceDB);
            else
                await HelperDatabase.database.UpdateAsync(DeviceDB);

            await Navigation.PopAsync();
        }

        async void OnDeleteClicked(object sender, EventArgs e)
        {
            EditDevicePageViewModel data = EditDevicePageView;
            data.IsBusy = true;

            // Deletes only if a row with this serial exists; group memberships go before the
            // device row itself.
            if (HelperDatabase.database.QueryAsync<WifiDeviceDB>("SELECT * FROM [WifiDeviceDB] WHERE Serial=?", DeviceDB.Serial).Result.Count != 0)
            {
                await HelperDatabase.database.QueryAsync<DevInGroupDB>("DELETE FROM [DevInGroupDB] WHERE DevID = ?", DeviceDB.ID.ToString());
                await HelperDatabase.database.QueryAsync<WifiDeviceDB>("DELETE FROM [WifiDeviceDB] WHERE ID = ?", DeviceDB.ID);
            }

            await Navigation.PopAsync();
        }

        async void OnCancelClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }
    }
}
