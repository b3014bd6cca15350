// Replacement for PCLStorage, which no registry serves: the app's local folder on System.IO.
// The folder is the user's local data folder (XDG_DATA_HOME on Linux), so a run or a test can move it.
using System;
using System.IO;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum CreationCollisionOption { ReplaceExisting }

    public enum FileAccess { ReadAndWrite }

    public interface IFile
    {
        Task<Stream> OpenAsync(FileAccess fileAccess);
    }

    public interface IFolder
    {
        string Path { get; }
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);
        Task<IFile> GetFileAsync(string name);
    }

    public interface IFileSystem
    {
        IFolder LocalStorage { get; }
    }

    public static class FileSystem
    {
        public static IFileSystem Current { get; } = new LocalFileSystem();

        class LocalFileSystem : IFileSystem
        {
            public IFolder LocalStorage
            {
                get
                {
                    string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CurtainController");
                    Directory.CreateDirectory(path);
                    return new LocalFolder(path);
                }
            }
        }

        class LocalFolder : IFolder
        {
            public LocalFolder(string path) { Path = path; }

            public string Path { get; }

            public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
            {
                string path = System.IO.Path.Combine(Path, desiredName);
                File.WriteAllBytes(path, new byte[0]);
                return Task.FromResult<IFile>(new LocalFile(path));
            }

            public Task<IFile> GetFileAsync(string name)
            {
                string path = System.IO.Path.Combine(Path, name);
                if (!File.Exists(path))
                    throw new FileNotFoundException("File not found", path);
                return Task.FromResult<IFile>(new LocalFile(path));
            }
        }

        class LocalFile : IFile
        {
            readonly string path;

            public LocalFile(string path) { this.path = path; }

            public Task<Stream> OpenAsync(FileAccess fileAccess)
            {
                return Task.FromResult<Stream>(new FileStream(path, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite));
            }
        }
    }
}
