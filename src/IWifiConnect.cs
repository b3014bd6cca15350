/*
 * Controls Wi-Fi: turns it on or off, checks whether it is on, reads the current SSID and connects
 * by SSID.
 */
namespace CurtainController
{
    public interface IWifiConnect
    {
        void ConnectWifi(string SSID);
        void EnableWifi();
        void DisableWifi();
        bool ChkEnableWifi();
        string GetCurrentSSID();
        void UnRegistMsg();
    }
}
