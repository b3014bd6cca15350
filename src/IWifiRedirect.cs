/*
 * Declares a single call that sends the user to Wi-Fi settings.
 */
namespace CurtainController
{
    public interface IWifiRedirect
    {
        void RedirectToWifiSetting();
    }
}
