// Stand-in for the phone's Wi-Fi radio and files. The networks it sees come from the LAN's
// settings (PHONE_WIFI_NETWORKS, comma-separated, the home network first); with none it sees none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CurtainController;
using Xamarin.Forms;

namespace Phone
{
    class WifiRadio : IWifiScan, IWifiConnect, IWifiDelete, IWifiRedirect
    {
        readonly List<string> networks = (Environment.GetEnvironmentVariable("PHONE_WIFI_NETWORKS") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        string current;
        bool enabled = true;
        int joinCount;

        public WifiRadio() { current = networks.FirstOrDefault() ?? ""; }

        static bool IsController(string ssid) => ssid.StartsWith("JALNENOR_Curtain");

        public void ScanWifiNetworks()
        {
            Console.WriteLine("* Wi-Fi scan");
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                foreach (string ssid in networks)
                    MessagingCenter.Send(new Messages.SsidMessage { SsidName = ssid }, Messages.AppSsidMessage);
                return false;
            });
        }

        public void StopScanWifi() { }

        public void ConnectWifi(string SSID)
        {
            current = SSID;
            int join = ++joinCount;
            Console.WriteLine("* Wi-Fi joined " + SSID);
            // A radio reports the link a moment later, once the page has subscribed.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (join == joinCount)
                    MessagingCenter.Send(new Messages.WifiStatMessage { WifiStat = "OK" }, Messages.AppWifiStatMessage);
                return false;
            });
        }

        public void UnRegistMsg() { joinCount++; }
        public void EnableWifi() { enabled = true; Console.WriteLine("* Wi-Fi on"); }
        public void DisableWifi() { enabled = false; Console.WriteLine("* Wi-Fi off"); }
        public bool ChkEnableWifi() => enabled;
        public string GetCurrentSSID() => current;

        public void DeleteSSID(string SSID)
        {
            Console.WriteLine("* Wi-Fi forgot " + SSID);
            if (current == SSID)
                current = "";
        }

        public void ClrEmtCurtain()
        {
            Console.WriteLine("* Wi-Fi forgot the controllers' networks");
            if (IsController(current))
                current = networks.FirstOrDefault(n => !IsController(n)) ?? "";
        }

        public void RedirectToWifiSetting() { Console.WriteLine("* Wi-Fi settings screen opened"); }
    }

    class FileHelper : IFileHelper
    {
        public string GetLocalFilePath(string filename) => Path.Combine(PCLStorage.FileSystem.Current.LocalStorage.Path, filename);

        public void CloseApp()
        {
            Console.WriteLine("* app closed");
            Environment.Exit(0);
        }
    }
}
