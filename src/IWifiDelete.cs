/*
 * Declares removing a saved network by SSID, plus ClrEmtCurtain.
 */
namespace CurtainController
{
    public interface IWifiDelete
    {
        void DeleteSSID(string SSID);
        void ClrEmtCurtain();
    }
}
