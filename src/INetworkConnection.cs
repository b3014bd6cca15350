/*
 * Reports whether the device has a network connection and whether it is Wi-Fi.
 */
namespace CurtainController
{
    public interface INetworkConnection
    {
        bool IsConnected { get; }
        bool IsWifi { get; }
        void CheckNetworkConnection();

    }
}
