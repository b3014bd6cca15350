/*
 * Contract for finding a local file's path and closing the app.
 */
namespace CurtainController
{
    public interface IFileHelper
    {
        string GetLocalFilePath(string filename);
        void CloseApp();
    }
}
