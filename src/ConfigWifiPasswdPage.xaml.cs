/*
 * Collects a Wi-Fi SSID and password for a curtain device and sends them one of two ways. With an
 * empty device address, Save sends them as escaped query parameters of an HTTP GET to a fixed
 * address. Otherwise it packs them into a checksummed command frame, sends it through
 * CurtainConnect with retries, and marks the device offline in the local database. The view model
 * is bound as BindingContext, but the save handler reads the text straight from the SSIDentry and
 * PASSWDentry controls. A successful save trims the navigation stack and then pops.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SQLite;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace CurtainController
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfigWifiPasswdPage : ContentPage
    {
        /// <summary>
        /// Static, so every instance shares it, and each constructor call overwrites it. An empty
        /// string selects the HTTP path in OnSaveClicked and the cleanup in OnAppearing.
        /// </summary>
        public static string DevIP;
        public int Submited = 0;
        /// <summary>
        /// Lets OnAppearing skip its first call, so the navigation cleanup runs only on later
        /// appearances.
        /// </summary>
        public int RunOnce = 1;

        public ConfigWifiPasswdPage (string selected_ssid, string devIP)
		{
			InitializeComponent ();

            DevIP = devIP;

            var viewModel = new ConfigWifiPasswdViewModel();
            base.BindingContext = viewModel;

            viewModel.WifiSSID = selected_ssid;

        }

        private class ConfigWifiPasswdViewModel : INotifyPropertyChanged
        {
            string wifiSSID = "";
            string wifiPASSWD = "";
            bool editSSID;

            public ConfigWifiPasswdViewModel()
            {
                // EditSSID is set only on iOS; on other platforms it keeps the default false.
                if (Device.RuntimePlatform == "iOS")
                {
                    EditSSID = true;
                }

            }

            public string WifiSSID
            {
                set
                {
                    wifiSSID = value;
                    OnPropertyChanged("WifiSSID");
                }
                get
                {
                    return wifiSSID;
                }
            }

            public string WifiPASSWD
            {
                set
                {
                    wifiPASSWD = value;
                    OnPropertyChanged("WifiPASSWD");
                }
                get
                {
                    return wifiPASSWD;
                }
            }

            public bool EditSSID
            {
                set
                {
                    editSSID = value;
                    OnPropertyChanged("EditSSID");
                }
                get
                {
                    return editSSID;
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// The setters pass their names explicitly, so the CallerMemberName default is not
            /// relied on here.
            /// </summary>
            void OnPropertyChanged([CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            if (RunOnce == 1)
            {
                RunOnce = 0;
            }
            else
            {
                // On Android with no device address, a later appearance removes the top stack
                // entry twice and then pops.
                if ((Device.RuntimePlatform == "Android") && (DevIP.Length == 0))
                {
                    Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count-1]);
                    Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 1]);
                    await Navigation.PopAsync();

                    return;
                }
            }

        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }


        async private void OnSaveClicked(object sender, EventArgs e)
        {
            Submited = 1;

            // On the empty-address path, any thrown exception, including an HttpClient timeout,
            // shows an error and keeps the page open.
            if (DevIP.Length == 0)
            {
                try
                {
                    // Null entry text becomes an empty value. EscapeDataString keeps characters
                    // such as & or = in the values from breaking the query.
                    await CommandreqGetAsync("savecfg.cgi?ssid=" + Uri.EscapeDataString(SSIDentry.Text ?? "") + "&passwd=" + Uri.EscapeDataString(PASSWDentry.Text ?? ""), 10);
                }
                catch (Exception)
                {
                    await DisplayAlert("Error", "Can't send config to device", "OK");
                    return;
                }
            }
            else
            {
                if (!await CurtainsendCrypt(DevIP, Encoding.UTF8.GetBytes(SSIDentry.Text), Encoding.UTF8.GetBytes(PASSWDentry.Text), 10))
                {
                    await DisplayAlert("Error", "Can't send config to device", "OK");
                    return;
                }
                await DisplayAlert("Info", "Device will reboot now", "OK");

                // Sets Online and Status to 0 for the row with this address, since the device
                // reboots after accepting the settings.
                await HelperDatabase.database.QueryAsync<WifiDeviceDB>("UPDATE [WifiDeviceDB] SET Online='0', Status='0' WHERE IpAddr=?", DevIP);

                Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 1]);
                Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 1]);
            }

            // Android removes one more stack entry before the final pop.
            if (Device.RuntimePlatform == "Android")
            {
                Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count - 1]);
            }


            await Navigation.PopAsync();
        }

        async private void OnCancelClicked(object sender, EventArgs e)
        {
            Submited = 1;
            await Navigation.PopAsync();
        }

        internal static async Task<int> CommandreqGetAsync(string arg, int timeout)
        {
            var client = new HttpClient();
            // The timeout is in whole seconds. GetStringAsync throws on a timeout or a non-success
            // status, and the caller catches it; only the response length is returned.
            client.Timeout = new System.TimeSpan(0, 0, timeout);
            var resp = await client.GetStringAsync("http://192.168.10.1/" + arg);
            return resp.Length;
        }

        internal static async Task<bool> CurtainsendCrypt(string devIP, byte[] ssid, byte[] passwd, int timeout)
        {
            CurtainConnect curtainConn = new CurtainConnect();

            // Frame layout is command, length, SSID bytes, 0, password bytes, 0, checksum. The
            // five extra bytes are the two header bytes, the two terminators and the checksum.
            var data = new Byte[ssid.Length+passwd.Length+2+3];
            data[0] = (byte)CurtainConnect.CryptCmd.cSaveCfg;  //WIFI_CFG_SET  
            // Counts the SSID, the password and both terminators; the byte cast keeps only the low
            // 8 bits.
            data[1] = (Byte)(ssid.Length+passwd.Length+2);  //length of cmd
            int index = 2;
            for (int i = 0; i < ssid.Length; i++)
            {
                data[index++] = ssid[i];  //ssid 
            }
            data[index++] = 0;  //null string because choose priority by default
            for (int i = 0; i < passwd.Length; i++)
            {
                data[index++] = passwd[i];  //passwd
            }
            data[index++] = 0;  //null string because override none
            Byte sum = 0;
            for (int i = 0; i < index; i++)
            {
                sum += data[i];
            }
            // The byte sum wraps mod 256. If the earlier bytes total 500 (low byte 0xF4), the
            // checksum is 0x0C, so all bytes together sum to 0 mod 256.
            data[index++] = (Byte)(0 - sum);
            

            // Makes up to three attempts. An attempt succeeds when it returns a positive response
            // code and the reply text starts with ACK.
            for (int i = 3; i > 0; i--)  //Execute three times 
            {
                var respCode = await curtainConn.SendCryptReq(devIP, data, data.Length, 5);
                if ((respCode > 0) && (String.Compare(curtainConn.RxData, 0, "ACK", 0, 3) == 0))
                {
                    return true;
                }
            }
            return false;
        }


    }
}
