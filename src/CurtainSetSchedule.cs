/*
 * Builds each device's schedule from the database, sends it to every device in a group at once and
 * reports which devices did not confirm it. SendCfg finds the group's devices and gathers the
 * enabled schedules of every group each device is in. It encodes them as hex text in an HTTP query
 * when format is 0, and otherwise as a checksummed byte packet sent through CurtainConnect. Each
 * device found in WifiDeviceDB gets a task number and a bit in FlagRes, and SendCtrl or
 * SendCtrlCrypt clears that bit when the reply starts with "ACK". SendCfg awaits all sends before
 * setting FailDevice and returning the bits still set.
 */
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace CurtainController
{
    public class CurtainSetSchedule
    {
        // Fail Device
        public List<string> FailDevice
        {
            get;
            private set;
        }

        /// <summary>
        /// Both SendCfg and SendCtrlCrypt add names to this list, and nothing here empties it, so
        /// names from earlier calls on the same instance stay in it.
        /// </summary>
        private List<string> FailDev = new List<string>();
        /// <summary>
        /// Bit n set means the device with task number n has not acknowledged; SendCfg sets it to
        /// zero at the start of each call.
        /// </summary>
        private UInt32 FlagRes;

        public async Task<UInt32> SendCfg(int groupID, int format)
        {
            DateTime now = DateTime.Now;
            DateTime c_now = now.ToLocalTime();
            List<Task> task = new List<Task>();
            int dev_cnt = 0; // count connecting device
            string setData = "";
            byte[] data = new byte[131]; //schedule 17 group :1based + 2 sync + 3(4base * 24time * 17group) + 1cnt + 8device :1based * 8sync
            FlagRes = 0;

            List<DevInGroupDB> list1 = await HelperDatabase.database.QueryAsync<DevInGroupDB>(
                "SELECT DISTINCT [DevID] FROM [DevInGroupDB] WHERE GroupID=?", groupID);

            foreach (DevInGroupDB item1 in list1)
            {
                // Starting at 2 leaves bytes 0 and 1 for the command and the length, and cnt == 2
                // later means this device's clock header is not written yet.
                int cnt = 2;
                setData = ""; //new cset

                //get group id for device
                List<DevInGroupDB> list2 = await HelperDatabase.database.QueryAsync<DevInGroupDB>(
                    "SELECT DISTINCT [GroupID] FROM [DevInGroupDB] WHERE DevID=?", item1.DevID);

                foreach (DevInGroupDB item2 in list2)
                {
                    List<ScheduleDB> list3 = await HelperDatabase.database.QueryAsync<ScheduleDB>(
                        "SELECT * FROM [ScheduleDB] WHERE GroupID=?", item2.GroupID);

                    foreach (ScheduleDB item in list3)
                    {
                        int cntdev = 0;
                        if (item.Enable)
                        {
                            // Bit 7 of Time carries the action; this changes only the in-memory
                            // row, which is then sent.
                            if (item.Action)
                                item.Time |= 0x80;
                            else
                                item.Time &= ~0x80;
                            // Bit 7 is repeat and bits 6 to 0 are Sunday to Saturday, so a repeat
                            // on Monday and Friday gives 0x80|0x20|0x02 = 0xA2.
                            if (item.Repeat) cntdev |= 0x80;
                            if (item.Sun) cntdev |= 0x40;
                            if (item.Mon) cntdev |= 0x20;
                            if (item.Tue) cntdev |= 0x10;
                            if (item.Wed) cntdev |= 0x08;
                            if (item.Thu) cntdev |= 0x04;
                            if (item.Fri) cntdev |= 0x02;
                            if (item.Sat) cntdev |= 0x01;

                            if (format == 0) // Wifi format
                            {
                                // Each Wifi entry is 8 hex characters: time, day mask and the port
                                // mask added below, so time 0x0188, days 0xA2 and ports 0x05 give
                                // "0188A205".
                                if (setData.Length != 0) setData += ",";
                                setData += item.Time.ToString("X4");
                                setData += cntdev.ToString("X2");
                            }
                            else // Plug format
                            {
                                if (cnt == 2)
                                {
                                    // These 7 clock bytes are written once per device, before its
                                    // first entry, with Sunday as day 0.
                                    data[cnt++] = (byte)(c_now.Year - 2000);
                                    data[cnt++] = (byte)(c_now.Month);
                                    data[cnt++] = (byte)(c_now.Day);
                                    data[cnt++] = (byte)c_now.DayOfWeek;
                                    data[cnt++] = (byte)(c_now.Hour);
                                    data[cnt++] = (byte)(c_now.Minute);
                                    data[cnt++] = (byte)(c_now.Second);
                                }
                                // An entry takes 5 bytes ('Z', time high, time low, day mask, port
                                // mask), so room for all five is ensured first.
                                if (cnt + 5 > data.Length) Array.Resize(ref data, cnt + 5);
                                data[cnt++] = (byte)'Z'; // 'Z'
                                data[cnt++] = (byte)(item.Time >> 8);
                                data[cnt++] = (byte)item.Time;
                                data[cnt++] = (byte)cntdev;
                            }

                            cntdev = 0;
                            List<DevInGroupDB> list4 = await HelperDatabase.database.QueryAsync<DevInGroupDB>(
                                "SELECT * FROM [DevInGroupDB] WHERE DevID=? AND GroupID=?", item1.DevID, item2.GroupID);
                            foreach(DevInGroupDB port in list4)
                            {
                                // Ports 1 to 8 map to bits 0 to 7, and the & 7 wraps any other
                                // value, so port 9 sets bit 0.
                                cntdev |= (1 << ((port.DevPort - 1) & 7));
                            }

                            if (format == 0) // Wifi Format
                            {
                                setData += cntdev.ToString("X2");
                            }
                            else // Plus Format
                            {
                                data[cnt++] = (byte)(cntdev);
                            }
                        }
                    }
                }
                List<WifiDeviceDB> list5 = await HelperDatabase.database.QueryAsync<WifiDeviceDB>(
                    "SELECT * FROM [WifiDeviceDB] WHERE ID=?", item1.DevID);

                // A device with no WifiDeviceDB row gets no task number and no bit.
                if(list5.Count != 0)
                {
                    FlagRes |= ((UInt32)1 << dev_cnt);

                    if (format == 0) // Wifi Format
                    {
                        // The clk value is 13 digits: two-digit year from 2000, month and day, one
                        // day-of-week digit, then hour, minute and second.
                        task.Add(SendCtrl("http://" + list5[0].IpAddr + "/schedule.cgi?clk=" +
                            (c_now.Year - 2000).ToString("00") + c_now.Month.ToString("00") + c_now.Day.ToString("00") + ((int)c_now.DayOfWeek).ToString() +
                            c_now.Hour.ToString("00") + c_now.Minute.ToString("00") + c_now.Second.ToString("00") +
                            "&set=" + setData, dev_cnt++));
                    }
                    else
                    {
                        // An offline device is not contacted and its bit stays set, but dev_cnt
                        // still moves on so later devices keep their own bits.
                        if (list5[0].Online)
                        {
                            data[0] = (byte)CurtainConnect.CryptCmd.cSchedule; // Normal Command
                            // The length counts only the clock and entry bytes after the command
                            // and length bytes.
                            data[1] = (byte)(cnt - 2); // length
                            byte chkdata = 0;
                            byte[] req = new byte[(cnt + 1)];
                            for (int i = 0; i < cnt; i++)
                            {
                                chkdata += data[i];
                                req[i] = data[i];
                            }
                            // The checksum is the negated byte sum, so all bytes of req add to
                            // zero mod 256; a sum of 0x37 gives 0xC9. The increment makes cnt
                            // include it.
                            req[cnt++] = (byte)(0 - chkdata);

                            task.Add(SendCtrlCrypt(list5[0].IpAddr, req, cnt, dev_cnt++, list5[0].Name));
                        }
                        else
                        {
                            FailDev.Add(list5[0].Name);
                            dev_cnt++;
                        }
                    }
                }
            }
            // Waiting here makes FlagRes and FailDev hold every device's result before they are
            // read.
            await Task.WhenAll(task);
            FailDevice = FailDev;

            return FlagRes;
        }

        private async Task SendCtrl(string uri, int taskno)
        {
            int retry;

            // This makes up to three attempts, each with a fresh CurtainConnect, and counts an
            // attempt as acknowledged only if it returns more than zero and the reply starts with
            // "ACK".
            for (retry = 3; retry > 0; retry--)
            {
                CurtainConnect HttpUtil = new CurtainConnect();
                if (await HttpUtil.SendReq(uri, 5) > 0)
                {
                    if (String.Compare(HttpUtil.RxData, 0, "ACK", 0, 3) == 0)
                    {
                        // The taskno < 32 check keeps the shift within the 32 bits of FlagRes.
                        if (taskno < 32) FlagRes &= ~((UInt32)1 << taskno);
                        break;
                    }
                }
            }
        }
        private async Task SendCtrlCrypt(string devIP, byte[] req, int len, int taskno, string devName)
        {
            int retry;

            for (retry = 3; retry > 0; retry--)
            {
                CurtainConnect HttpCrypt = new CurtainConnect();
                if (await HttpCrypt.SendCryptReq(devIP, req, len, 5) > 0)
                {
                    if (String.Compare(HttpCrypt.RxData, 0, "ACK", 0, 3) == 0)
                    {
                        if (taskno < 32) FlagRes &= ~((UInt32)1 << taskno);
                        break;
                    }
                }
            }
            // After a break retry is still at least 1, so it is 0 only when all three attempts
            // failed; SendCtrl records no name, so Wifi-format failures show only in the returned
            // bits.
            if (retry == 0) FailDev.Add(devName);
        }
    }
}
