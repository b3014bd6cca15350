/*
 * Runs a page that controls one curtain device through HTTP GET requests to the device's own
 * network. On its first appearance the page waits for Wi-Fi and then polls the device. Only a
 * recognised reply sets the shared CurtainStat flag, which unlocks the curtain, config and reboot
 * handlers. The channel buttons store the chosen channel in CurtainStat and recolour themselves,
 * and each command turns that channel into a port parameter. The flags RunOnce, Registed and
 * GoDeep pass state between OnAppearing, OnDisappearing and OnConfigClicked, so the Wi-Fi
 * subscription is dropped once and opening a config page is told apart from leaving.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Connectivity;

namespace CurtainController
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class CurtainDirectCtrl : ContentPage
    {
        /// <summary>
        /// Both properties write static fields, so every new CurtainStat shares one state. Setting
        /// Stat or Chan on a throwaway instance changes what all handlers see. Chan carries over to
        /// later pages; each new page clears Stat.
        /// </summary>
        public class CurtainStat{
            private static Boolean status = false;
            private static int chan = 1;
            public Boolean Stat {get{return status;} set{status = value;}}
            public int Chan {get{return chan;} set{chan = value;}}
        }
        /// <summary>
        /// Static, so each new page replaces it; the handlers and the Wi-Fi callback all reach the
        /// view model through this field.
        /// </summary>
        static CurtainDirectCtrlViewModel CurtainDirectCtrlPageViewModel;
        public string SSIDname = "";
        /// <summary>
        /// 1 while the Wi-Fi message subscription set up in OnAppearing is active; cleared by
        /// whichever of OnDisappearing or OnConfigClicked unsubscribes first, so the unsubscribe
        /// runs at most once.
        /// </summary>
        public int Registed = 0;
        public int RunOnce = 1;
        /// <summary>
        /// 1 while a config page pushed from here is on top, so OnDisappearing skips the Android
        /// cleanup and the next OnAppearing only resets it instead of checking the SSID.
        /// </summary>
        public int GoDeep = 0;

        public CurtainDirectCtrl (string DevName)
        {
            InitializeComponent ();
            CurtainDirectCtrlPageViewModel = new CurtainDirectCtrlViewModel();
            BindingContext = CurtainDirectCtrlPageViewModel;

            CurtainDirectCtrlPageViewModel.DevName = DevName;
            SSIDname = DevName;

            // Clearing Stat blocks every command handler until WaitCurtainConnect reaches the
            // device; the highlighted button follows the Chan carried over from earlier pages, 1
            // on the first page.
            CurtainStat stat = new CurtainStat();
            stat.Stat = false;
            ChgSelectedButton(stat);

        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // OnConfigClicked may already have unsubscribed before pushing the config page, so
            // this guard skips a second unregister.
            if(Registed == 1){
                Registed = 0;
                if (Device.RuntimePlatform == "Android")
                {
                    MessagingCenter.Unsubscribe<Messages.WifiStatMessage>(this, Messages.AppWifiStatMessage);
                    DependencyService.Get<IWifiConnect>().UnRegistMsg();
                }
            }
            // A disappearance caused by the config push has GoDeep set to 1, so this cleanup runs
            // only when the page is really being left.
            if((GoDeep == 0) && (Device.RuntimePlatform == "Android")){
                DependencyService.Get<IWifiDelete>().ClrEmtCurtain();
                App.RemoveSSID = false;
            }
        }

        protected async override void OnAppearing()
        {   
            base.OnAppearing();
            // Only the first appearance subscribes and polls; returning from a pushed page lands
            // in the else branch.
            if (RunOnce == 1)
            {
                RunOnce = 0;
                Registed = 1;
                var thispage = CurtainDirectCtrlPageViewModel;
                // iOS has no status message here, so Wi-Fi counts as up at once and polling starts
                // on the first loop pass; Android waits for an "OK" message.
                if(Device.RuntimePlatform == "iOS")
                    thispage.WifiStat = true;
                else if (Device.RuntimePlatform == "Android") {
                    thispage.WifiStat = false;
                    MessagingCenter.Subscribe<Messages.WifiStatMessage>(this, Messages.AppWifiStatMessage, (sender) =>
                    {
                        if (String.Compare(sender.WifiStat, "OK") == 0)
                        {
                            thispage.WifiStat = true;
                            // Keeps a late Wi-Fi message from overwriting the "Connected" text
                            // already set by a successful poll.
                            if(String.Compare(thispage.Progress, "Connected") != 0)
                                thispage.Progress = "WIFI established ...";
                        }
                    });
                }


                thispage.IsBusy = true;

                // The result is not used; the outcome shows only through Progress, IsBusy and the
                // shared Stat flag.
                await thispage.WaitCurtainConnect(30);
            }else{
                if(GoDeep == 0){
                    //check if need to auto exit ?!
                    if ((Device.RuntimePlatform == "Android") && (DependencyService.Get<IWifiConnect>().GetCurrentSSID() != SSIDname)){
                        await Navigation.PopAsync();
                    } 
                } else {
                    GoDeep = 0;
                }
            }
        }

        void OnConfigClicked(object sender, EventArgs e)
        {
            CurtainStat stat = new CurtainStat();
            if(stat.Stat == false)
                return;
            // Unsubscribes before pushing, because the push fires OnDisappearing and the flag must
            // already be cleared.
            if (Registed == 1){
                Registed = 0;
                if (Device.RuntimePlatform == "Android"){
                    MessagingCenter.Unsubscribe<Messages.WifiStatMessage>(this, Messages.AppWifiStatMessage);
                    DependencyService.Get<IWifiConnect>().UnRegistMsg();
                }
            }
            // Must be set before PushAsync so the OnDisappearing fired by the push skips the
            // Android cleanup.
            GoDeep = 1;
            if (Device.RuntimePlatform == "Android")
            {
                MasterMenu.NavPage.PushAsync(new ConfigSsidPage(""));
            }
            else if (Device.RuntimePlatform == "iOS")
            {
                MasterMenu.NavPage.PushAsync(new ConfigWifiPasswdPage("",""));
            }

        }

        void OnCh1Clicked(object sender,EventArgs e)
        {
            CurtainStat stat = new CurtainStat();
            // Runs before Chan changes, because UnSelectButton reads the stored channel to find
            // the button to clear.
            UnSelectButton(stat);
            stat.Chan = 1;
            ChgSelectedButton(stat);
        }
        void OnCh2Clicked(object sender,EventArgs e)
        {
            CurtainStat stat = new CurtainStat();
            UnSelectButton(stat);
            stat.Chan = 2;
            ChgSelectedButton(stat);
        }
        void OnCh3Clicked(object sender,EventArgs e)
        {
            CurtainStat stat = new CurtainStat();
            UnSelectButton(stat);
            stat.Chan = 3;
            ChgSelectedButton(stat);
        }
        void OnCh4Clicked(object sender,EventArgs e)
        {
            CurtainStat stat = new CurtainStat();
            UnSelectButton(stat);
            stat.Chan = 4;
            ChgSelectedButton(stat);
        }
        void OnChAllClicked(object sender,EventArgs e)
        {
            CurtainStat stat = new CurtainStat();
            UnSelectButton(stat);
            stat.Chan = 0;
            ChgSelectedButton(stat);
        }
        async Task SendCtrl(string asciicmd)
        {
            var coctrl = new CurtainConnect();
            string ch;
            CurtainStat stat = new CurtainStat();
            // Channel 0 sends port "All"; channels 1 to 4 send ports "0" to "3", so Btn3 gives
            // Chan 3 and port "2".
            if (stat.Chan == 0)
                ch = "All";
            else
                ch = Convert.ToString(stat.Chan-1);

            var thispage = CurtainDirectCtrlPageViewModel;
            thispage.IsSending = true;
            int res = await coctrl.SendReq(("http://192.168.10.1/ctrl.cgi?port=" + ch + "&cmd=" + asciicmd),15);
            thispage.IsSending = false;
            // A non-positive result or any reply whose first three characters are not "ACK" counts
            // as failure; a "NACK" reply fails because its first character differs.
            if ((res <= 0)||(String.Compare(coctrl.RxData, 0, "ACK", 0, 3) != 0))
            {
                await DisplayAlert("Error", "Send command fail !!!", "OK");
                return;
            }
        }
        async void OnTopBtnTapped(object sender, System.EventArgs e){
            CurtainStat stat = new CurtainStat();
            if(stat.Stat == false)
                return;
            await SendCtrl("top");
        }
        async void OnStopBtnTapped(object sender, System.EventArgs e){
            CurtainStat stat = new CurtainStat();
            if(stat.Stat == false)
                return;
            await SendCtrl("stop");
        }
        async void OnBottomBtnTapped(object sender, System.EventArgs e){
            CurtainStat stat = new CurtainStat();
            if(stat.Stat == false)
                return;
            await SendCtrl("bottom");
        }
        async void OnRebootClicked(object sender, EventArgs e)
        {

            CurtainStat stat = new CurtainStat();
            if(stat.Stat == false)
                return;
            var coctrl = new CurtainConnect();
            // Needs no channel. A non-positive result leaves the page open with no message, while
            // any positive result pops the page, even when the reply is neither NACK nor ACK.
            int res = await coctrl.SendReq("http://192.168.10.1/reboot.cgi?submit=OK",15);
            if (res > 0)
            {
                if (String.Compare(coctrl.RxData, 0, "NACK", 0, 4) == 0)
                {
                    await DisplayAlert("Error", "Device can't reboot", "OK");
                }
                else if (String.Compare(coctrl.RxData, 0, "ACK", 0, 3) == 0)
                {
                    // Records which device was rebooted, using the SSID name passed to the
                    // constructor.
                    App.LastDevReboot = SSIDname;
                    await DisplayAlert("Success", "Device reboot", "OK");
                    await Task.Delay(500);
                }
                await Navigation.PopAsync();
            }
        }
        async void OnExitClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }
        void UnSelectButton(CurtainStat stat)
        {
            // Valid channels are 0 (all) and 1 to 4; any other value matches no button and changes
            // nothing, here and in ChgSelectedButton.
            switch(stat.Chan){
            case 0:
                BtnAll.BackgroundColor = Color.White;
                BtnAll.TextColor = Color.Black;
                break;
            case 1:
                Btn1.BackgroundColor = Color.White;
                Btn1.TextColor = Color.Black;
                break;
            case 2:
                Btn2.BackgroundColor = Color.White;
                Btn2.TextColor = Color.Black;
                break;
            case 3:
                Btn3.BackgroundColor = Color.White;
                Btn3.TextColor = Color.Black;
                break;
            case 4:
                Btn4.BackgroundColor = Color.White;
                Btn4.TextColor = Color.Black;
                break;
            default:
                break;
            }
        }
        void ChgSelectedButton(CurtainStat stat)
        {
            switch(stat.Chan){
            case 0:
                BtnAll.BackgroundColor = Color.FromRgb(120,105,131);
                BtnAll.TextColor = Color.White;
                break;
            case 1:
                Btn1.BackgroundColor = Color.FromRgb(120,105,131);
                Btn1.TextColor = Color.White;
                break;
            case 2:
                Btn2.BackgroundColor = Color.FromRgb(120,105,131);
                Btn2.TextColor = Color.White;
                break;
            case 3:
                Btn3.BackgroundColor = Color.FromRgb(120,105,131);
                Btn3.TextColor = Color.White;
                break;
            case 4:
                Btn4.BackgroundColor = Color.FromRgb(120,105,131);
                Btn4.TextColor = Color.White;
                break;
            default:
                break;
            }
        }
        public static void BtnStopTapped(System.Object sender, System.EventArgs e){

        }
        /// <summary>
        /// Backs the page bindings. IsBusy, IsSending, Progress and DevName raise PropertyChanged;
        /// WifiStat does not and is only read by the polling loop.
        /// </summary>
        class CurtainDirectCtrlViewModel : INotifyPropertyChanged
        {
            bool busy;
            bool sending;
            Boolean wifiStat = false;
            string progressDisplay = "Connecting to device ...";
            string devName = "";

            public CurtainDirectCtrlViewModel()
            {
                HttpToDeviceCommand = new Command(HttpToDevice);
            }
            public bool IsBusy
            {
                get{return busy;}
                set{
                    busy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
            public bool IsSending
            {
                get { return sending; }
                set
                {
                    sending = value;
                    OnPropertyChanged("IsSending");
                }
            }
            public bool WifiStat
            {
                get { return wifiStat; }
                set
                {
                    wifiStat = value;
                }
            }
            public string Progress
            {
                get{return progressDisplay;}
                set{
                    progressDisplay = value;
                    OnPropertyChanged("Progress");
                }
            }
            public string DevName
            {
                get{return devName;}
                set{
                    devName = value;
                    OnPropertyChanged("DevName");
                }
            }

            /// <summary>
            /// Polls once per second while WifiStat is true, and returns 1 on a recognised device
            /// and -1 otherwise. Passes that fail or are skipped wait 1000 ms and take one off
            /// timeout, so 30 gives at least 30 seconds. A timeout of 0 fails at once, and a
            /// negative value only ends on a reply.
            /// </summary>
            public async Task<int> WaitCurtainConnect(int timeout)
            {
                CurtainConnect coctrl;
                
                coctrl = new CurtainConnect();
                while (timeout != 0)
                {
                    if(WifiStat)
                    {
                        var res = await coctrl.SendReq("http://192.168.10.1/ctrl.cgi?",15);
                        if (res > 0)
                        {
                            // A NACK reply to the bare request is taken as proof that the expected
                            // device is present; any other reply stops polling as an unknown
                            // device.
                            if (String.Compare(coctrl.RxData, 0, "NACK", 0, 4) == 0)
                            {
                                Progress = "Connected";
                                CurtainStat stat = new CurtainStat();
                                // Writes the shared static flag, which the page's handlers read
                                // through their own CurtainStat instances.
                                stat.Stat = true;
                                IsBusy = false;
                                return 1;
                            }
                            else
                            {
                                Progress = "!!!Unknown device!!!";
                                IsBusy = false;
                                return -1;
                            }
                        }
                    }

                    await Task.Delay(1000);
                    timeout--;
                }
                Progress = "!!!Can't connect to device!!!";
                IsBusy = false;
                return -1;
            }

            public ICommand HttpToDeviceCommand { get; }
            void HttpToDevice()
            {
            }
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Callers pass property names explicitly, so CallerMemberName only applies if a name
            /// is left out.
            /// </summary>
            void OnPropertyChanged([CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

        }
    }
}
