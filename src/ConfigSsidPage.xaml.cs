/*
 * Lists nearby Wi-Fi networks so one can be chosen for the device at DevIP. A platform IWifiScan
 * service starts the scans. Each name it finds arrives as an SsidMessage, and the page's
 * subscription passes it to the view model's AddSSID setter, which drops duplicates and names with
 * the filtered prefix and clears the busy flag. Selecting a name opens ConfigWifiPasswdPage. On
 * leaving, the scan stops and the subscription is removed unless the page removed itself.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace CurtainController
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class ConfigSsidPage : ContentPage
  {
    private class ConfigSsidViewModel : INotifyPropertyChanged
    {
      public ObservableCollection<ItemSSID> itemSSID { get; }
      public ICommand OnScanWifiCommand { get; }
      private bool busy;
      private int scans;
      private string wifiSSID = "";
      public class ItemSSID
      {
        public String WifiSSID { get; set; }
      };
      public ConfigSsidViewModel()
      {
        OnScanWifiCommand = new Command(OnScanWifi);
        itemSSID = new ObservableCollection<ItemSSID>();
      }
      public string AddSSID
      {
        get { return ""; }
        set
        {
          if (value != "")
          {
            foreach (ItemSSID s in itemSSID)
            {
              if (s.WifiSSID == value)
                return;
            }
            // Only the first 11 characters are compared, so any name sharing that prefix is
            // hidden, not just the full string.
            if (String.Compare(value, 0, "JALNENOR_Curtain", 0, 11) != 0)
              itemSSID.Add(new ItemSSID { WifiSSID = value });
          }
          // A duplicate name returns before this line and leaves the busy state on; an empty name
          // or any newly added name ends it.
          IsBusy = false;
        }
      }
      public string WifiSSID
      {
        get { return wifiSSID; }
        set
        {
          wifiSSID = value;
          OnPropertyChanged("WifiSSID");
        }
      }
      public bool IsBusy
      {
        get { return busy; }
        set
        {
          busy = value;
          OnPropertyChanged("IsBusy");
        }
      }

      #region INotifyPropertyChanged Implementation
      public event PropertyChangedEventHandler PropertyChanged;
      private void OnPropertyChanged([CallerMemberName] string propertyName = "")
      {
        if (PropertyChanged == null)
          return;
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
      #endregion
      public void OnScanWifi()
      {
        itemSSID.Clear();
        DependencyService.Get<IWifiScan>().ScanWifiNetworks();
        IsBusy = true;
        // scans counts calls so the timers below can tell whether a later scan has replaced
        // theirs.
        int scan = ++scans;
        // Both timers are one-shot because they return false, and act only while their scan is
        // the newest. After 10 seconds with no result the scan is retried once, and after 20
        // seconds the busy state ends regardless.
        Device.StartTimer(TimeSpan.FromSeconds(20), () =>
        {
          if (scan == scans)
            IsBusy = false;
          return false;
        });
        Device.StartTimer(TimeSpan.FromSeconds(10), () =>
        {
          if (IsBusy && scan == scans)
            DependencyService.Get<IWifiScan>().ScanWifiNetworks();
          return false;
        });
      }
    }
    public int RunOnce = 1;
    public int RemovePage = 0;
    public static string DevIP;
    public int GoDeep = 0;

    /// <summary>
    /// Static, so each new page replaces the model that OnAppearing reads.
    /// </summary>
    private static ConfigSsidViewModel ConfigSsidPageViewModel;
    public ConfigSsidPage(string devIP)
    {
      InitializeComponent();
      DevIP = devIP;
      ConfigSsidPageViewModel = new ConfigSsidViewModel();
      BindingContext = ConfigSsidPageViewModel;
    }
    private async void OnConfigSsidSelected(object sender, SelectedItemChangedEventArgs e)
    {
      if (e.SelectedItem != null)
      {
        // The push is skipped when the password page is already on top, so a repeated selection
        // does not stack a second one.
        if(Navigation.NavigationStack[Navigation.NavigationStack.Count-1].GetType() != typeof(ConfigWifiPasswdPage))
        {
          string ssidVal = (e.SelectedItem as ConfigSsidViewModel.ItemSSID).WifiSSID;
          ((ListView)sender).SelectedItem = null;
          // GoDeep tells OnAppearing, on returning from the password page, to resubscribe and
          // rescan.
          GoDeep = 1;
          await Navigation.PushAsync(new ConfigWifiPasswdPage(ssidVal, DevIP));
        }
      }
    }
    protected override async void OnAppearing()
    {
      base.OnAppearing();
      ConfigSsidViewModel thispage = ConfigSsidPageViewModel;
      // The first appearance subscribes and scans; later ones do the same only after returning
      // from the password page or when DevIP is non-empty, otherwise the page removes the top page
      // and pops.
      if (RunOnce == 1)
      {
        RunOnce = 0;
        MessagingCenter.Subscribe<Messages.SsidMessage>(this, Messages.AppSsidMessage, (sender) =>
        {
          thispage.AddSSID = sender.SsidName;
        });
        thispage.OnScanWifi();   // auto scan on page load
      }
      else if (GoDeep != 0 || DevIP.Length != 0)
      {
        GoDeep = 0;
        MessagingCenter.Subscribe<Messages.SsidMessage>(this, Messages.AppSsidMessage, (sender) =>
        {
          thispage.AddSSID = sender.SsidName;
        });
        thispage.OnScanWifi();   // auto scan on page load
      }
      else
      {
        // Set before removing so OnDisappearing skips stopping the scan and unsubscribing.
        RemovePage = 1;
        Navigation.RemovePage(Navigation.NavigationStack[Navigation.NavigationStack.Count-1]);
        await Navigation.PopAsync();
      }
    }
    protected override void OnDisappearing()
    {
      base.OnDisappearing();
      if(RemovePage == 0)
      {
        DependencyService.Get<IWifiScan>().StopScanWifi();
        MessagingCenter.Unsubscribe<Messages.SsidMessage>(this, Messages.AppSsidMessage);
      }
    }
  }
}
