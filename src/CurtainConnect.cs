/*
 * Builds four-byte curtain control frames and sends requests to devices over HTTP GET or multipart
 * POST, keeping each reply body in RxData. SendReq, SendCryptReq and Upload share one
 * CancellationTokenSource field. Starting any of them on the same instance cancels a request still
 * pending from an earlier call. SendCryptReq takes a byte frame, such as one the two Create
 * methods build, and looks up the device's UUID by IP in the database. It derives an AES key from
 * that UUID and sends the ciphertext as hex in the query string.
 */
using System;
using System.Net.Http;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using PCLStorage;
using System.Net.Http.Headers;
using System.IO;
using SQLite;

namespace CurtainController
{
    public class CurtainConnect
    {
        /// <summary>
        /// Token source of the request in flight, or null when none is pending; when set, the next
        /// call cancels it first.
        /// </summary>
        CancellationTokenSource cts;

        /// <summary>
        /// Values run from 0 for cNone to 5 for cSchedule and become the frame's first byte; the
        /// frame builders accept only 1 through 3.
        /// </summary>
        public enum CryptCmd
        {
            cNone,
            cCtrlTop,
            cCtrlStop,
            cCtrlBottom,
            cSaveCfg,
            cSchedule
        }

        /// <summary>
        /// Frame layout is the command byte, the constant 0x01, a channel bitmask, and a checksum
        /// that makes all four bytes sum to 0 modulo 256. Returns null for any command outside
        /// cCtrlTop..cCtrlBottom.
        /// </summary>
        public byte[] CreateCtrlSingle(CryptCmd cmd, int chan)
        {
            byte[] data = new byte[4];
            byte cSum = 0;

            if((cmd < CryptCmd.cCtrlTop) || (cmd > CryptCmd.cCtrlBottom))
            {
                return null;
            }

            data[0] = (byte)cmd;
            data[1] = 0x01;
            // chan 0 sets every bit; otherwise channel n sets bit n-1, e.g. chan 3 gives 4. The
            // byte cast keeps only the low 8 bits, so chan 9 gives 0.
            if(chan == 0)
            {
                data[2] = 255;
            }
            else
            {
                data[2] = (byte)(1<<(chan-1));
            }
            // cSum is a byte and wraps. Example with cCtrlTop (1) and chan 3: 1+1+4 = 6, so
            // data[3] = (byte)(0-6) = 250, and 1+1+4+250 = 256, which is 0 in a byte.
            for (int i = 0; i < 3; i++)
            {
                cSum += data[i];
            }
            data[3] = (byte)(0 - cSum);

            return data;
        }

        /// <summary>
        /// Same frame and checksum as CreateCtrlSingle, but chan is written directly as the bitmask
        /// byte. In that bit layout, 5 sets the bits for channels 1 and 3.
        /// </summary>
        public byte[] CreateCtrlMult(CryptCmd cmd, int chan)
        {
            byte[] data = new byte[4];
            byte cSum = 0;

            if ((cmd < CryptCmd.cCtrlTop) || (cmd > CryptCmd.cCtrlBottom))
            {
                return null;
            }

            data[0] = (byte)cmd;
            data[1] = 0x01;
            data[2] = (byte)chan;
            for (int i = 0; i < 3; i++)
            {
                cSum += data[i];
            }
            data[3] = (byte)(0 - cSum);

            return data;
        }

        /// <summary>
        /// Body of the last completed reply. Upload sets it to "NACK" on failure, while SendReq and
        /// SendCryptReq leave it unchanged when they fail.
        /// </summary>
        public string RxData { get; private set; }

        /// <summary>
        /// GETs uri with a timeout in seconds and returns the reply body's length, 0 for an empty
        /// body. Returns -1 on timeout, cancellation or any other exception. The HTTP status code
        /// is not checked, so a non-success reply's body is stored and counted too.
        /// </summary>
        public async Task<int> SendReq(string uri, int timeout)
        {
            if(cts != null)
            {
                // cancel previous task first
                cts.Cancel();
                // The cancelled call's catch may run during this delay and set cts to null, which
                // is why the dispose uses ?.
                await Task.Delay(100);
                cts?.Dispose();
            }

            cts = new CancellationTokenSource();
            HttpClient httpClient = new HttpClient();
            // HttpClient reports an expired timeout as an OperationCanceledException, which lands
            // in the first catch.
            httpClient.Timeout = new TimeSpan(0, 0, timeout);
            try
            {
                HttpResponseMessage response = await httpClient.GetAsync(uri, cts.Token);
                // If a later call cancelled this one after the response arrived, it returns -1
                // here instead of reading the body.
                cts.Token.ThrowIfCancellationRequested();
                string rxStr = await response.Content.ReadAsStringAsync();
                RxData = rxStr;
                cts = null;

                return (rxStr.Length);
            }
            catch (OperationCanceledException)
            {
                cts = null;
                return -1;
            }
            catch (Exception)
            {
                cts = null;
                return -1;
            }
        }

        /// <summary>
        /// Builds a 16-byte key. Bytes 0-3 come from uuid chars 0-7, bytes 4-9 from chars 24-35,
        /// bytes 10-11 from chars 14-17, and bytes 12-15 from the IP address. Each byte joins two
        /// characters, the first as the high nibble. uuid needs at least 36 characters or indexing
        /// throws.
        /// </summary>
        private byte[] CreateCryptKeey(string uuid, string ipaddr)
        {
            byte[] key = new byte[16];
            int i;
            int j = 0;

            // 0 - 3
            for(i=0; i<4; i++)
            {
                key[i] = (byte)(App.AsciiToHex(uuid[j])<<4 | App.AsciiToHex(uuid[j + 1]));
                j += 2;
            }

            // After the first loop j is 8, so this moves it to index 24.
            j += 16;
            for (; i < 10; i++)
            {
                key[i] = (byte)(App.AsciiToHex(uuid[j]) << 4 | App.AsciiToHex(uuid[j + 1]));
                j += 2;
            }

            // last 2 bytes
            j = 14;
            for (; i < 12; i++)
            {
                key[i] = (byte)(App.AsciiToHex(uuid[j]) << 4 | App.AsciiToHex(uuid[j + 1]));
                j += 2;
            }

            // last 4 bytes of IPv4 address
            byte[] ip = IPAddress.Parse(ipaddr).GetAddressBytes();
            // IPAddress.Parse throws on an invalid string. Only ip[0..3] are read: all four bytes
            // of an IPv4 address, or the first four of an IPv6 one.
            j = 0;
            for (; i < 16; i++)
            {
                key[i] = ip[j];
                j++;
            }

            return key;
        }

        public async Task<int> SendCryptReq(string ip, byte[] data, int len, int timeout)
        {
            string uri;
            byte[] encrypted;

            if (cts != null)
            {
                // cancel previous task first
                cts.Cancel();
                await Task.Delay(100);
                cts?.Dispose();
            }

            cts = new CancellationTokenSource();
            HttpClient httpClient = new HttpClient();
            httpClient.Timeout = new TimeSpan(0, 0, timeout);
            try
            {
                var ts = await HelperDatabase.database.QueryAsync<WifiDeviceDB>("SELECT [UUID] FROM [WifiDeviceDB] WHERE IpAddr=?", ip);
                // With no device row for this IP, HelperCrypt's built-in default key is used; with
                // several rows, the first row's UUID is used.
                if (ts.Count == 0)
                {
                    encrypted = HelperCrypt.OwnAesEncryptByte(data, len, null);
                }
                else
                {
                    byte[] key = CreateCryptKeey(ts[0].UUID, ip);
                    encrypted = HelperCrypt.OwnAesEncryptByte(data, len, key);
                }
                uri = "http://" + ip + "/HttpCmd.cgi?" + App.ByteArrayToHexString(encrypted);

                HttpResponseMessage response = await httpClient.GetAsync(uri, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                string rxStr = await response.Content.ReadAsStringAsync();
                RxData = rxStr;
                cts = null;

                return (rxStr.Length);
            }
            catch (OperationCanceledException)
            {
                cts = null;
                return -1;
            }
            catch (Exception)
            {
                cts = null;
                return -1;
            }
        }

        public async Task<int> Upload(string ip, string path, string fileName, int timeout)
        {
            if (cts != null)
            {
                // cancel previous task first
                cts.Cancel();
                await Task.Delay(100);
                cts?.Dispose();
            }

            cts = new CancellationTokenSource();
            HttpClient httpClient = new HttpClient();
            httpClient.Timeout = new TimeSpan(0, 0, timeout);

            try
            {
                IFile file = await FileSystem.Current.LocalStorage.GetFileAsync(fileName);

                string uri = "http://" + ip + path;
                Stream stream = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite);
                // work with stream
                byte[] fileContents;
                try
                {
                    long len = stream.Length;
                    fileContents = new byte[len];
                    stream.Read(fileContents, 0, (int)len);
                }
                finally
                {
                    // The stream is closed before the post, even when reading throws.
                    stream.Dispose();
                }

                var requestContent = new MultipartFormDataContent();
                var imageContent = new ByteArrayContent(fileContents);

                imageContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    Name = "\"file\"",
                    FileName = "\"" + fileName + "\""
                };

                imageContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");

                requestContent.Add(imageContent, "file", fileName);

                HttpResponseMessage response = await httpClient.PostAsync(uri, requestContent);

                string rxStr = await response.Content.ReadAsStringAsync();
                RxData = rxStr;

                return (1);
            }
            catch (OperationCanceledException)
            {
                cts = null;
                RxData = "NACK";
                return -1;
            }
            catch (Exception)
            {
                cts = null;
                RxData = "NACK";
                return -1;
            }
        }
    }
}
