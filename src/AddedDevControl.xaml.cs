/*
 * Shows a control page for one added curtain device, where the user picks a channel and sends up,
 * stop and down commands to the device's IP address. The constructor fills a bound view model with
 * the device name, copies the online flag into the shared CurtainStat state and highlights the
 * current channel's button. Channel handlers move that highlight and update the shared channel.
 * Command handlers read the same shared state, build a request for the selected channel and send
 * it through SendCtrlCrypt, which shows a busy flag and reports failures. The settings button
 * stops Wi-Fi status listening before pushing the settings page.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Color = Xamarin.Forms.Color;

namespace CurtainController
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddedDevControl : ContentPage
    {   

        /// <summary>
        /// Bindable model for the page; each setter raises PropertyChanged with an explicit name,
        /// so bound labels and busy indicators refresh as soon as a value is assigned.
        /// </summary>
        class AddedDevControlViewModel : INotifyPropertyChanged
        {
            string devName = "";
            private bool busy;

            public string DevName
            {
                get
                {
                    return devName;
                }
                set
                {
                    devName = value;
                    OnPropertyChanged("DevName");
                }
            }

            public bool IsBusy
            {
                get
                {
                    return busy;
                }
                set
                {
                    busy = value;
                    OnPropertyChanged("IsBusy");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Raises PropertyChanged only when a handler is attached; the explicit names passed by
            /// the setters take precedence over CallerMemberName.
            /// </summary>
            void OnPropertyChanged([CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Every instance reads and writes the same static fields, so `new CurtainStat()` anywhere
        /// on the page gives the page's current online flag and selected channel rather than fresh
        /// values.
        /// </summary>
        public class CurtainStat
        {
            /// <summary>
            /// Static, so these values outlive any one page; a later page starts with the channel
            /// last selected on an earlier one.
            /// </summary>
            static bool status = false;
            static int chan = 1;

            public bool Stat
            {
                get
                {
                    return status;
                }
                set
                {
                    status = value;
                }
            }

            public int Chan
            {
                get
                {
                    return chan;
                }
                set
                {
                    chan = value;
                }
            }
        };

        /// <summary>
        /// Static, so it holds the model of the most recently constructed page, and SendCtrlCrypt
        /// and OnConfigClicked read it from there.
        /// </summary>
        static AddedDevControlViewModel AddedDevControlView;
        string devIP;

        /// <summary>
        /// The binding context must be set before DevName is assigned so the name reaches the bound
        /// view.
        /// </summary>
        public AddedDevControl(WifiDeviceData devDB)
        {
            InitializeComponent();

            AddedDevControlView = new AddedDevControlViewModel();
            BindingContext = AddedDevControlView;
            AddedDevControlView.DevName = devDB.Name;
           
            devIP = devDB.IpAddr;
            // Stores the device's online flag in the shared state, then highlights whichever
            // channel is already stored (1 on first use).
            CurtainStat changeData = new CurtainStat();
            changeData.Stat = devDB.Online;
            ChgSelectedButton(changeData);
        }

        void OnConfigClicked(object sender, EventArgs e)
        {
            //如果设备离线 本次操作无效
            CurtainStat changeData = new CurtainStat();

            // Reads the online flag set in the constructor; an offline device ignores the click.
            if (changeData.Stat == false)
                return;

            //注销Wifi状态变化侦听
            MessagingCenter.Unsubscribe<Messages.WifiStatMessage>(this, Messages.AppWifiStatMessage);
            // Unsubscribes this page from Wifi status messages and unregisters the platform
            // listener before navigating away.
            DependencyService.Get<IWifiConnect>().UnRegistMsg();
            //跳转到设备配置界面
            
            var _DevName = AddedDevControlView.DevName;
            MasterMenu.NavPage.PushAsync(new DeviceSettingPage(_DevName, devIP));
        }

        /// <summary>
        /// Each channel handler first clears the highlight of the channel still stored, then stores
        /// the new one and highlights it, so only one button looks selected. For example, going
        /// from 1 to 3 whitens Btn1, sets Chan to 3 and colours Btn3.
        /// </summary>
        void OnCh1Clicked(object sender, EventArgs e)
        {
            CurtainStat changeData = new CurtainStat();
            UnSelectButton(changeData);
            changeData.Chan = 1;
            ChgSelectedButton(changeData);
        }
        void OnCh2Clicked(object sender, EventArgs e)
        {
            CurtainStat changeData = new CurtainStat();
            UnSelectButton(changeData);
            changeData.Chan = 2;
            ChgSelectedButton(changeData);
        }
        void OnCh3Clicked(object sender, EventArgs e)
        {
            CurtainStat changeData = new CurtainStat();
            UnSelectButton(changeData);
            changeData.Chan = 3;
            ChgSelectedButton(changeData);
        }
        void OnCh4Clicked(object sender, EventArgs e)
        {
            CurtainStat changeData = new CurtainStat();
            UnSelectButton(changeData);
            changeData.Chan = 4;
            ChgSelectedButton(changeData);
        }
        void OnChAllClicked(object sender, EventArgs e)
        {
            CurtainStat changeData = new CurtainStat();
            UnSelectButton(changeData);
            // Channel 0 is the value that selects the BtnAll button.
            changeData.Chan = 0;
            ChgSelectedButton(changeData);
        }
        
        /// <summary>
        /// Sets IsBusy for the length of the request and clears it before any alert is shown.
        /// </summary>
        async Task SendCtrlCrypt(string devIP, byte[] req)
        {
            CurtainConnect cConnector = new CurtainConnect();

            var page = AddedDevControlView;
            page.IsBusy = true;
            int res = await cConnector.SendCryptReq(devIP, req, req.Length, 5);
            page.IsBusy = false;
            // Success needs a positive result and a reply whose first three characters equal
            // "ACK"; any other reply, or a zero or negative result, shows the error alert.
            if ((res <= 0) || (String.Compare(cConnector.RxData, 0, "ACK", 0, 3) != 0))
            {
                await DisplayAlert("Error", "Send command fail !!!", "OK");
            }
        }

        /// <summary>
        /// The command handlers are async void event handlers; each returns without sending when
        /// the device is offline.
        /// </summary>
        async void OnTopBtnTapped(object sender, EventArgs e)
        {
            CurtainStat changeData = new CurtainStat();

            if (changeData.Stat == false)
                return;

            CurtainConnect cConnector = new CurtainConnect();
            // Builds the request for the channel in the shared state, where channel 0 goes with
            // the All button.
            byte[] cData = cConnector.CreateCtrlSingle(CurtainConnect.CryptCmd.cCtrlTop, changeData.Chan);
            // A null request means nothing could be built, so nothing is sent and no alert
            // appears.
            if (cData == null)
                return;
            
            await SendCtrlCrypt(devIP, cData);
        }

        async void OnStopBtnTapped(object sender, EventArgs e)
        {
            CurtainStat changeData = new CurtainStat();

            if (changeData.Stat == false)
                return;

            CurtainConnect cConnector = new CurtainConnect();
            byte[] cData = cConnector.CreateCtrlSingle(CurtainConnect.CryptCmd.cCtrlStop, changeData.Chan);
            if (cData == null)
                return;

            await SendCtrlCrypt(devIP, cData);
        }

        async void OnBottomBtnTapped(object sender, EventArgs e)
        {
            CurtainStat changeData = new CurtainStat();

            if (changeData.Stat == false)
                return;

            CurtainConnect cConnector = new CurtainConnect();
            byte[] cData = cConnector.CreateCtrlSingle(CurtainConnect.CryptCmd.cCtrlBottom, changeData.Chan);
            if (cData == null)
                return;

            await SendCtrlCrypt(devIP, cData);
        }

        async void OnExitClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Resets the button for the given channel to white with black text; values outside 0 to 4
        /// change nothing.
        /// </summary>
        void UnSelectButton(CurtainStat stat)
        {
            switch (stat.Chan)
            {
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
                case 0:
                    BtnAll.BackgroundColor = Color.White;
                    BtnAll.TextColor = Color.Black;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Mirror of UnSelectButton: colours the given channel's button with the selection colour
        /// and white text, and ignores values outside 0 to 4.
        /// </summary>
        void ChgSelectedButton(CurtainStat stat)
        {
            switch (stat.Chan)
            {
                case 1:
                    Btn1.BackgroundColor = Color.FromRgb(180, 96, 120);
                    Btn1.TextColor = Color.White;
                    break;
                case 2:
                    Btn2.BackgroundColor = Color.FromRgb(180, 96, 120);
                    Btn2.TextColor = Color.White;
                    break;
                case 3:
                    Btn3.BackgroundColor = Color.FromRgb(180, 96, 120);
                    Btn3.TextColor = Color.White;
                    break;
                case 4:
                    Btn4.BackgroundColor = Color.FromRgb(180, 96, 120);
                    Btn4.TextColor = Color.White;
                    break;
                case 0:
                    BtnAll.BackgroundColor = Color.FromRgb(180, 96, 120);
                    BtnAll.TextColor = Color.White;
                    break;
                default:
                    break;
            }
        }
    }
}
