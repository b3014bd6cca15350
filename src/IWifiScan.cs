/*
 * Declares starting and stopping a scan for nearby Wi-Fi networks.
 */
namespace CurtainController
{
    public interface IWifiScan
    {
        void ScanWifiNetworks();
        void StopScanWifi();
    }
}
