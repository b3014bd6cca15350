/*
 * Edits one control group, a named and ordered set of curtain device ports, by working on a
 * scratch copy of its port rows kept in DevInGroupDB under GroupID -1. The constructor clears that
 * scratch set and copies the group's existing rows into it, and RefreshPage turns the scratch rows
 * into the list of chosen ports and the list of ports still free to add. Adding and removing ports
 * only touch scratch rows. Save moves them onto the group, while Cancel and Delete discard them.
 * The page and its event handlers share one static view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using Plugin.Connectivity;
using Xamarin.Forms;

namespace CurtainController
{
    public partial class EditGroupPage : ContentPage
    {
        /// <summary>
        /// Holds the bindable state of the page and rebuilds both port lists from the database
        /// whenever RefreshPage is called.
        /// </summary>
        class EditGroupViewModel : INotifyPropertyChanged
        {
            private EditGroupPage parentPage;
            private int groupOrder;
            /// <summary>
            /// Backs EnbDelete, which the constructor sets true only when an existing group name
            /// was passed in.
            /// </summary>
            private bool enbDel;

            /// <summary>
            /// Ports currently staged under GroupID -1, labelled "device name Port#n" and sorted by
            /// label, each carrying the DevInGroupDB row ID needed to remove it.
            /// </summary>
            public ObservableCollection<ItemDevicePort> DevInGroup { get; }
            /// <summary>
            /// Ports not yet staged; AddPortSelected indexes this list with the picker's
            /// SelectedIndex, so its order must match the picker's items.
            /// </summary>
            public ObservableCollection<ItemDevPort> itemDevPort { get; }

            private string titleName = "";
            private string groupName = "";

            public EditGroupViewModel(EditGroupPage parent)
            {
                parentPage = parent;
                DevInGroup = new ObservableCollection<ItemDevicePort>();

                GroupName = "";
                GroupOrder = 0;

                itemDevPort = new ObservableCollection<ItemDevPort>();
            }

            public string TitleName
            {
                get { return titleName; }

                set
                {
                    titleName = value;
                    OnPropertyChanged("TitleName");
                }
            }

            public string GroupName
            {
                get { return groupName; }

                set
                {
                    groupName = value;
                    OnPropertyChanged("GroupName");
                }
            }

            public int GroupOrder
            {
                get { return groupOrder; }

                set
                {
                    groupOrder = value;
                    OnPropertyChanged("GroupOrder");
                }
            }

            /// <summary>
            /// Rebuilds both lists from scratch rows only, so it must run after every insert or
            /// delete of a GroupID -1 row for the page to stay in step.
            /// </summary>
            public void RefreshPage()
            {
                itemDevPort.Clear();
                // Devices come back ordered by name, which fixes the order of the add-port
                // choices.
                var lstWifiDevice = HelperDatabase.database.QueryAsync<WifiDeviceDB>("SELECT * FROM [WifiDeviceDB] ORDER BY Name").Result;
                DevInGroup.Clear();

                List<DevInGroupDB> lstDevInGroup = HelperDatabase.database.QueryAsync<DevInGroupDB>("SELECT * FROM [DevInGroupDB] WHERE GroupID='-1'" + " ORDER BY DevPort").Result;
                foreach (WifiDeviceDB wifiDevice in lstWifiDevice)
                {
                    // Only devices of this type contribute choices, and each contributes ports 1
                    // to 4.
                    if (wifiDevice.Type.Equals("EMT_Curtain_4O2I"))
                    {
                        for (int port = 1; port <= 4; port++)
                        {
                            int found = 0;
                            foreach (var lst in lstDevInGroup)
                            {
                                // A port counts as taken when the row's DevID matches and the low
                                // byte of DevPort equals the port number; any port not found stays
                                // offered.
                                if ((wifiDevice.ID == lst.DevID) && (port == (lst.DevPort & 0xff)))
                                {
                                    found = 1;
                                    break;
                                }
                            }
                            if (found == 0)
                            {
                                itemDevPort.Add(new ItemDevPort() { Name = wifiDevice.Name + " port " + port, DevID = wifiDevice.ID, Port = port });
                            }

                        }
                    }
                }


                List<ItemDevicePort> ports = new List<ItemDevicePort>();
                foreach (DevInGroupDB dev in lstDevInGroup)
                {

                    // The device is found from the high bits of DevPort; for DevPort 770 this is
                    // 770 >> 8 = 3, and the label's port is 770 & 0xff = 2.
                    List<WifiDeviceDB> lstName = HelperDatabase.database.QueryAsync<WifiDeviceDB>("SELECT * FROM [WifiDeviceDB] WHERE ID=?", (dev.DevPort >> 8).ToString()).Result;
                    // A scratch row whose device no longer exists gets no label and is left out of
                    // the shown list.
                    if (lstName.Count != 0)
                    {
                        ports.Add(new ItemDevicePort() { DevicePort = lstName[0].Name + " Port#" + (dev.DevPort & 0xff), ID = dev.ID });

                    }


                }
                // Labels are sorted as text, so ports appear grouped by device name and then by
                // port number.
                foreach (ItemDevicePort item in ports.OrderBy(o => o.DevicePort).ToList())
                {

                    DevInGroup.Add(item);
                }
            }



            public bool EnbDelete
            {
                get { return enbDel; }

                set
                {
                    enbDel = value;
                    OnPropertyChanged("EnbDelete");
                }
            }

            public class ItemDevicePort
            {
                public string DevicePort { get; set; }
                public int ID { get; set; }
            }

            public class ItemDevPort
            {
                public string Name { get; set; }

                public int DevID { get; set; }

                public int Port { get; set; }

            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }




        /// <summary>
        /// -1 means the edited name matched no stored group, and Save then inserts a new group
        /// instead of updating one.
        /// </summary>
        public int GroupID = -1;

        /// <summary>
        /// Static, so creating another EditGroupPage replaces the model that every handler of any
        /// open instance reads.
        /// </summary>
        static EditGroupViewModel EditGroupPageViewModel;

        /// <summary>
        /// An empty groupName opens the page for a new group; an order of 0 asks for the next free
        /// position.
        /// </summary>
        public EditGroupPage(string groupName, int order)
        {
            InitializeComponent();

            EditGroupPage.EditGroupPageViewModel = new EditGroupViewModel(this);
            this.BindingContext = EditGroupPage.EditGroupPageViewModel;

            EditGroupViewModel vm = EditGroupPage.EditGroupPageViewModel;

            // The group count supplies defaults: with 3 groups a new one is named "CtrlGroup#4"
            // and, with order 0, placed at position 4.
            int control_Group_Count = HelperDatabase.database.ExecuteScalarAsync<int>
                   ("SELECT COUNT(*) FROM [ControlGroupDB]").Result;

            if (groupName.Length == 0)
            {
                vm.TitleName = "Add new control group";
                vm.GroupName = "CtrlGroup#" + (control_Group_Count + 1);
                vm.EnbDelete = false;
            }
            else
            {
                vm.TitleName = "Edit control group";
                vm.GroupName = groupName;
                vm.EnbDelete = true;
            }

            if (order == 0)
            {
                vm.GroupOrder = control_Group_Count + 1;
            }
            else
            {
                vm.GroupOrder = order;
            }
            
            
            // Clears scratch rows left by an earlier edit that ended without Save, Cancel or
            // Delete, so only this edit's ports are staged.
            HelperDatabase.database.QueryAsync<DevInGroupDB>("DELETE FROM [DevInGroupDB] WHERE GroupID = '-1'").Wait();
            // Groups are looked up by name, so an existing group is found only when its name
            // matches exactly.
            List<ControlGroupDB> lstControlGroupDB = HelperDatabase.database.QueryAsync<ControlGroupDB>("SELECT * FROM [ControlGroupDB] WHERE Name=?", vm.GroupName).Result;
            if (lstControlGroupDB.Count == 0)
            {
                GroupID = -1;
                return;
            }
            GroupID = lstControlGroupDB[0].ID;
            List<DevInGroupDB> lstDevInGroup = HelperDatabase.database.QueryAsync<DevInGroupDB>("SELECT * FROM [DevInGroupDB] WHERE GroupID=?", GroupID.ToString()).Result;
            // Each stored row is inserted again with GroupID -1, so the group's own rows stay
            // unchanged until Save replaces them.
            foreach(DevInGroupDB lst in lstDevInGroup)
            {
                lst.GroupID = -1;
                HelperDatabase.database.InsertAsync(lst).Wait();
            }


        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so the lists reflect the current scratch rows.
            EditGroupPage.EditGroupPageViewModel.RefreshPage();
        }

        
       

        /// <summary>
        /// Tapping a staged port offers to remove it; the selection is then cleared so the same
        /// item can be tapped again.
        /// </summary>
        private async void OnListPortSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                string selectedName = (e.SelectedItem as EditGroupViewModel.ItemDevicePort).DevicePort;
                int devPortID = (e.SelectedItem as EditGroupViewModel.ItemDevicePort).ID;
                

                if (await DisplayAlert("Remove port", "Would you like to remove port :\n" + selectedName, "Remove", "Cancel"))
                {
                    // The ID comes from a scratch row, so the group's saved rows are not touched
                    // until Save.
                    await HelperDatabase.database.QueryAsync<DevInGroupDB>("DELETE FROM [DevInGroupDB] WHERE ID = ?", devPortID.ToString());
                    EditGroupPage.EditGroupPageViewModel.RefreshPage();
                }

                
                    ((ListView)sender).SelectedItem = null;
                
            }
        }

        /// <summary>
        /// Saves name and position, then makes the scratch rows the group's port set.
        /// </summary>
        private async void OnSaveClicked(object sender, EventArgs e)
        {
            EditGroupViewModel vm = EditGroupPage.EditGroupPageViewModel;
            ControlGroupDB controlGroup = new ControlGroupDB();
            controlGroup.Position = vm.GroupOrder;
            controlGroup.Name = vm.GroupName;

            if (GroupID == -1)
            {
                // A new group may not reuse an existing name, since groups are found again by
                // name.
                List<ControlGroupDB> listName = await HelperDatabase.database.QueryAsync<ControlGroupDB>("SELECT * FROM [ControlGroupDB] WHERE NAME =?", vm.GroupName);
                if (listName.Count != 0)
                {

                    await DisplayAlert("Error", "Control group name already exist\nPlease change control group name", "OK");
                    return;
                }
                else
                {
                    await HelperDatabase.database.InsertAsync(controlGroup);

                    // The group is read back by name to learn the ID the database gave it, which
                    // the scratch rows then take.
                    List<ControlGroupDB> lstControlGroup = await HelperDatabase.database.QueryAsync<ControlGroupDB>
                                ("SELECT * FROM [ControlGroupDB] WHERE NAME =?", vm.GroupName);

                    if (lstControlGroup.Count != 0)
                    {

                        await HelperDatabase.database.QueryAsync<DevInGroupDB>
                            ("UPDATE [DevInGroupDB] SET GroupID = ? WHERE GroupID = '-1'", lstControlGroup[0].ID.ToString());
                    }
                }
            }
            else
            {
                controlGroup.ID = GroupID;
                // An existing group keeps its ID, and its name and position are overwritten.
                await HelperDatabase.database.UpdateAsync(controlGroup);

                // The old rows must be deleted before the scratch rows are moved; in the other
                // order the delete would also remove the ports just moved in.
                await HelperDatabase.database.QueryAsync<DevInGroupDB>("DELETE FROM [DevInGroupDB] WHERE GroupID = ?", GroupID.ToString());

                await HelperDatabase.database.QueryAsync<DevInGroupDB>("UPDATE [DevInGroupDB] SET GroupID = ? WHERE GroupID = '-1'", GroupID.ToString());




            }
            await Navigation.PopAsync();
        }

        /// <summary>
        /// For a stored group its rows and the group itself are deleted; for an unsaved group only
        /// the scratch rows are dropped.
        /// </summary>
        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            if(GroupID != -1)
            {
                await HelperDatabase.database.QueryAsync<DevInGroupDB>("DELETE FROM [DevInGroupDB] WHERE GroupID = ?", GroupID.ToString());
                await HelperDatabase.database.QueryAsync<ControlGroupDB>("DELETE FROM [ControlGroupDB] WHERE ID = ?", GroupID.ToString());
            }
            else
            {
                await HelperDatabase.database.QueryAsync<DevInGroupDB>("DELETE FROM [DevInGroupDB] WHERE GroupID = '-1'");
            }



            await Navigation.PopAsync();
        }

        /// <summary>
        /// Dropping the scratch rows discards every change, because the stored group rows were only
        /// copied.
        /// </summary>
        private async void OnCancelClicked(object sender, EventArgs e)
        {
            await HelperDatabase.database.QueryAsync<DevInGroupDB>("DELETE FROM [DevInGroupDB] WHERE GroupID = '-1'");
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Stages the picked port as a new scratch row, then rebuilds the lists so the port moves
        /// from the choices to the staged list.
        /// </summary>
        private async void AddPortSelected(object sender, EventArgs e)
        {
            Picker picker = (Picker)sender;

            int index = picker.SelectedIndex;
            // SelectedIndex is -1 when nothing is picked, for example after the reset below if it
            // raises this handler again, and then nothing is added.
            if(index != -1)
            {
                EditGroupViewModel vm2 = EditGroupPage.EditGroupPageViewModel;
                DevInGroupDB devInGroup = new DevInGroupDB();
                devInGroup.GroupID = -1;
                devInGroup.DevID = vm2.itemDevPort[index].DevID;
                // Packs device and port into one value, device ID in the high bits and port in the
                // low byte: DevID 3 and port 2 give (3 << 8) + 2 = 770.
                devInGroup.DevPort = ((devInGroup.DevID << 8) + (vm2.itemDevPort[index].Port & 0xff));

                await HelperDatabase.database.InsertAsync(devInGroup);
                // Resetting the picker lets the next pick be any entry, including the one at the
                // same index after the list changes.
                picker.SelectedIndex = -1;
                vm2.RefreshPage();
                vm2 = null;
            }


        }
    }
}
