namespace RssdpSample
{
    /// <summary>
    /// The discovery service App(String path) registers in DependencyService; the search itself
    /// runs in App.UpnpTask.
    /// </summary>
    public class DiscoveryService
    {
    }
}
