/*
 * Four classes send HTTP requests to one fixed portal base address, each adding a relative path to
 * it. ServerConnect fetches reply text or saves a reply body to a local file. ServerLogin uses
 * SendReq and stores the reply as App.netvar.SessionID. ServerDownloadProfile saves the reply
 * under App.dbNAME, and ManageProfile uploads a local file with that session id. Each method
 * reports a count on success, and -1 or 0 on failure, instead of throwing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http;
using System.Threading;

namespace CurtainController
{
    public class ServerConnect
    {
        /// <summary>
        /// Token source of the request still in progress on this instance; every exit path sets it
        /// to null, so a later call on the same instance cancels only a request that has not
        /// finished.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Reply text of the last SendReq that got a reply; failed calls leave it unchanged.
        /// </summary>
        public string RxData { get; private set; }

        /// <summary>
        /// Returns the reply's length in characters, so a "NACK" body gives 4, and -1 on
        /// cancellation, timeout or any other error; the status code is not checked, so an error
        /// page also counts as a reply. timeout is in seconds (15 gives 15 s) and is set outside
        /// the try, so a value HttpClient rejects, such as 0, throws to the caller.
        /// </summary>
        public async Task<int> SendReq(string path, int timeout)
        {
            if (cts != null)
            {
                // Cancels the earlier request and waits 100 ms so it can react before its token
                // source is disposed.
                cts.Cancel();
                await Task.Delay(100);
                cts?.Dispose();
            }

            cts = new CancellationTokenSource();
            var client = new HttpClient();
            client.Timeout = new TimeSpan(0, 0, timeout);
            try
            {
                var response = await client.GetAsync("http://www.device-portal.example/app/" + path, cts.Token);
                // A cancellation that arrives after the headers are in still ends in the catch
                // below and returns -1.
                cts.Token.ThrowIfCancellationRequested();
                string output = await response.Content.ReadAsStringAsync();
                RxData = output;
                cts = null;
                return output.Length;
            }
            catch (OperationCanceledException)
            {
                cts = null;
                return -1;
            }
            catch (Exception e)
            {
                cts = null;
                return -1;
            }
        }

        /// <summary>
        /// Saves the body only for a success status with at least one byte and returns the byte
        /// count; any other outcome returns -1. An empty filename takes the last segment of path,
        /// so "files/a.bin" is saved as "a.bin". ReplaceExisting overwrites a file of that name.
        /// </summary>
        public async Task<int> Download(string filename, string path, int timeout)
        {
            if (cts != null)
            {
                cts.Cancel();
                await Task.Delay(100);
                cts?.Dispose();
            }

            cts = new CancellationTokenSource();
            var client = new HttpClient();
            client.Timeout = new TimeSpan(0, 0, timeout);
            try
            {
                var response = await client.GetAsync("http://www.device-portal.example/app/" + path, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                if (response.IsSuccessStatusCode)
                {
                    byte[] byteData = await response.Content.ReadAsByteArrayAsync();
                    if (byteData != null && byteData.Length > 0)
                    {
                        var folder = PCLStorage.FileSystem.Current.LocalStorage;
                        PCLStorage.IFile file;
                        if (filename.Length > 0)
                        {
                            file = await folder.CreateFileAsync(filename,
                                PCLStorage.CreationCollisionOption.ReplaceExisting);
                        }
                        else
                        {
                            file = await folder.CreateFileAsync(Path.GetFileName(path),
                                PCLStorage.CreationCollisionOption.ReplaceExisting);
                        }
                        using (var stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
                        {
                            stream.Write(byteData, 0, byteData.Length);
                            stream.Flush();
                        }
                        cts = null;
                        return byteData.Length;
                    } 

                }
                cts = null;
                return -1;
            }
            catch (OperationCanceledException)
            {
                cts = null;
                return -1;
            }
            catch (Exception e)
            {
                cts = null;
                return -1;
            }
        }
    }

    public class ServerLogin
    {
        public string account { get; set; }
        public string password { get; set; }

        /// <summary>
        /// Sends the escaped account and password with a 15 s timeout; null values are sent as
        /// empty. String.Compare with length 3 compares only the first three characters, so any
        /// reply starting with "NAC" returns 0. Any other non-empty reply becomes the session id
        /// and returns 1. A failed request passes -1 through, an empty reply gives 0 and an
        /// exception gives 0.
        /// </summary>
        public async Task<int> Login()
        {
            try
            {
                int ret;
                var client = new ServerConnect();
                ret = await client.SendReq("login.php?n=" + Uri.EscapeDataString(account ?? "") + "&p=" + Uri.EscapeDataString(password ?? ""), 15);
                if (ret > 0)
                {
                    if (String.Compare(client.RxData, 0, "NACK", 0, 3) == 0)
                    {
                        return 0;
                    }
                    App.netvar.SessionID = client.RxData;
                    return 1;
                }
                return ret;
            }
            catch (System.Exception e)
            {
                return 0;
            }
        }
    }

    public class ServerDownloadProfile
    {
        /// <summary>
        /// Same role as ServerConnect's field: cancelled and disposed by the next call, and cleared
        /// on every exit path.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Works like ServerConnect.Download, but the body is always written to App.dbNAME, so each
        /// successful download replaces the previous file. Returns the byte count, or -1 for an
        /// error status, an empty body or any exception.
        /// </summary>
        public async Task<int> Download(string path, int timeout)
        {
            if (cts != null)
            {
                cts.Cancel();
                await Task.Delay(100);
                cts?.Dispose();
            }
                
            cts = new CancellationTokenSource();
            var client = new HttpClient();
            client.Timeout = new TimeSpan(0, 0, timeout);
            try
            {
                var response = await client.GetAsync("http://www.device-portal.example/app/" + path, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                if (response.IsSuccessStatusCode)
                {
                    byte[] byteData = await response.Content.ReadAsByteArrayAsync();
                    if (byteData != null && byteData.Length > 0)
                    {
                        var folder = PCLStorage.FileSystem.Current.LocalStorage;
                        var file = await folder.CreateFileAsync(App.dbNAME,
                            PCLStorage.CreationCollisionOption.ReplaceExisting);
                        using (var stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
                        {
                            stream.Write(byteData, 0, byteData.Length);
                        }
                        cts = null;
                        return byteData.Length;
                    }

                }
                cts = null;
                return -1;
            }
            catch (OperationCanceledException)
            {
                cts = null;
                return -1;
            }
            catch (Exception e)
            {
                cts = null;
                return -1;
            }
        }

    }

    /// <summary>
    /// Sends a file of the local folder to the portal as the logged-in account's profile.
    /// </summary>
    public class ManageProfile
    {
        /// <summary>
        /// Starts empty; it holds the portal's reply text, or "NACK" after any failure.
        /// </summary>
        public string Resp { get; private set; } = "";

        /// <summary>
        /// Reads the whole local file into memory and posts it as a multipart part named "file",
        /// with the escaped profile name and the session id in the query string. Returns the
        /// reply's length without checking the status code. A missing file, a null profile or a
        /// network error sets Resp to "NACK" and returns -1.
        /// </summary>
        public async Task<int> Upload(string profile, string fileName, int timeout)
        {
            var client = new HttpClient();
            client.Timeout = new TimeSpan(0, 0, timeout);
            try
            {
                var file = await PCLStorage.FileSystem.Current.LocalStorage.GetFileAsync(fileName);
                byte[] fileContents;
                using (var stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite))
                {
                    fileContents = new byte[stream.Length];
                    stream.Read(fileContents, 0, fileContents.Length);
                }
                var requestContent = new MultipartFormDataContent();
                requestContent.Add(new ByteArrayContent(fileContents), "file", fileName);
                var response = await client.PostAsync("http://www.device-portal.example/app/manageProfile.php?op=1&n=" +
                    Uri.EscapeDataString(profile) + "&id=" + Uri.EscapeDataString(App.netvar.SessionID ?? ""), requestContent);
                Resp = await response.Content.ReadAsStringAsync();
                return Resp.Length;
            }
            catch (Exception)
            {
                Resp = "NACK";
                return -1;
            }
        }
    }
}
