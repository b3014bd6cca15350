/*
 * Lets the user add, edit or delete one curtain schedule. The nested view model reads the control
 * groups and the chosen ScheduleDB row from HelperDatabase.database and exposes them for binding.
 * The weekday tap handlers toggle flags on currentDB. Save writes the row back and then pushes the
 * group's configuration through CurtainSetSchedule.SendCfg. A successful send marks the row
 * synced; a failed one stores the failing devices in FailDev. Save, delete and cancel all end by
 * popping the page, except when Save's validation fails.
 */
using Rssdp.Infrastructure;
using Rssdp;
using System;
using System.Net.Sockets;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CurtainController
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditSchedulePage : Xamarin.Forms.ContentPage
    {
        /// <summary>
        /// Static, so the latest page constructor replaces it; the tap, save and delete handlers
        /// read the model from here rather than from BindingContext.
        /// </summary>
        private static EditSchedulePageViewModel EditScheduleViewModel;
        /// <summary>
        /// Row ID being edited; a negative value means a new schedule. It must be set before the
        /// view model is built, because the view model reads it.
        /// </summary>
        public int scheduleID;
        /// <summary>
        /// Working copy of the schedule. Weekday taps change it directly, and Save copies the other
        /// fields from the view model into it before writing. For an edit, the view model replaces
        /// it with the loaded row.
        /// </summary>
        public ScheduleDB currentDB = new ScheduleDB();
        /// <summary>
        /// Color names that UpdateDayBox gives to unselected and selected weekday boxes.
        /// </summary>
        private const string default_box_color = "White";
        private const string selected_box_color = "LightPink";

        /// <summary>
        /// Picker entry pairing a control group's display name with its database ID.
        /// </summary>
        public class ItemGroupName
        {
            public String Name { get; set; }
            public int GroupID { get; set; }
        }

        /// <summary>
        /// Binding source for the page; every property setter raises PropertyChanged so bound
        /// controls refresh.
        /// </summary>
        private class EditSchedulePageViewModel : INotifyPropertyChanged
        {
            private EditSchedulePage parentPage;

            /// <summary>
            /// Filled once in the constructor from every ControlGroupDB row; CtrlGroupSelected is
            /// an index into it.
            /// </summary>
            public ObservableCollection<ItemGroupName> itemGroupName { get; }
            private string titleName = "", actionStr = "";
            /// <summary>
            /// -1 means nothing picked; Save refuses to continue while GroupID is -1.
            /// </summary>
            private int ctrlGroupSelected = -1, groupID = -1;
            private TimeSpan timeSet;
            private bool repeat = false, haveErr = false, enbDel = false;
            private string box1Color = EditSchedulePage.default_box_color, box2Color = EditSchedulePage.default_box_color;
            private string box3Color = EditSchedulePage.default_box_color, box4Color = EditSchedulePage.default_box_color;
            private string box5Color = EditSchedulePage.default_box_color, box6Color = EditSchedulePage.default_box_color;
            private string box7Color = EditSchedulePage.default_box_color;
            string failDev = "";
            bool busy = false;

            public EditSchedulePageViewModel(EditSchedulePage parent)
            {
                this.parentPage = parent;
                itemGroupName = new ObservableCollection<ItemGroupName>();
                // Blocks on .Result so the list is complete before the constructor goes on; rows
                // are added in query order, which fixes the picker indices.
                foreach (ControlGroupDB i in HelperDatabase.database.QueryAsync<ControlGroupDB>("SELECT * FROM [ControlGroupDB]").Result)
                {
                    ItemGroupName tmp = new ItemGroupName();
                    tmp.Name = i.Name; tmp.GroupID = i.ID;
                    itemGroupName.Add(tmp);
                }

                // Starts unselected, so a group has to be matched below or picked by the user
                // before Save accepts the schedule.
                GroupID = -1;
                if (parentPage.scheduleID >= 0)
                {
                    TitleName = "Edit schedule";
                    // Only the first matching row is used; if none exists, currentDB keeps its
                    // default instance.
                    foreach (ScheduleDB i in HelperDatabase.database.QueryAsync<ScheduleDB>("SELECT * FROM [ScheduleDB] WHERE ID=?", parentPage.scheduleID).Result)
                    {
                        parentPage.currentDB = i;
                        break;
                    }
                    Repeat = parentPage.currentDB.Repeat;
                    // Time holds one decimal digit per 4 bits. Example: 0x1435 (5173) gives 1*10+4
                    // = 14 hours and 3*10+5 = 35 minutes, i.e. 14:35. The hour-tens part takes
                    // every bit above bit 12 without a mask.
                    TimeSet = new TimeSpan((parentPage.currentDB.Time >> 12) /* [15:12] hour x10 */ * 10 + (parentPage.currentDB.Time >> 8 & 15) /* [11:8] hour x1 */, 
                                           (parentPage.currentDB.Time >> 4 & 15) /* [7:4] minute x10 */ * 10 + (parentPage.currentDB.Time & 15) /* [3:0] minute x1 */, 
                                           0);
                    // Action false maps to Open and true to Close; Save applies the reverse
                    // mapping.
                    if (parentPage.currentDB.Action == false)
                        ActionStr = "Open";
                    else
                        ActionStr = "Close";
                    // A row the devices have not confirmed shows the failing-device list stored by
                    // an earlier Save.
                    if (parentPage.currentDB.Sync == false)
                    {
                        FailDev = "Error Device : \n" + parentPage.currentDB.FailDev;
                        HaveErr = true;
                    }
                    // The stored group is found in the picker list by name, not by ID, so with
                    // duplicate names the first one wins. If no name matches, GroupID stays -1.
                    foreach (ControlGroupDB i in HelperDatabase.database.QueryAsync<ControlGroupDB>("SELECT * FROM [ControlGroupDB] WHERE ID=?", parentPage.currentDB.GroupID).Result)
                    {
                        int index = 0;
                        foreach (ItemGroupName name in itemGroupName)
                        {
                            if (i.Name.Equals(name.Name))
                            {
                                // Setting the index also sets GroupID through the
                                // CtrlGroupSelected setter.
                                CtrlGroupSelected = index;
                                break;
                            }
                            index++;
                        }
                        break;
                    }
                }
                else
                {
                    TitleName = "Add new schedule";
                    // A new schedule has no group yet; Save fills it in from the view model.
                    parentPage.currentDB.GroupID = -1;
                    TimeSet = new TimeSpan(0, 0, 0);
                    HaveErr = false;
                }
                // Colors the weekday boxes from currentDB for both new and edited schedules.
                UpdateDayBox();
                IsBusy = false;
            }

            /// <summary>
            /// Recomputes all seven box colors from the Sun to Sat flags, with Box1 as Sunday and
            /// Box7 as Saturday. It is called after every toggle.
            /// </summary>
            public void UpdateDayBox()
            {
                if (parentPage.currentDB.Sun == false)
                    Box1Color = EditSchedulePage.default_box_color;
                else
                    Box1Color = EditSchedulePage.selected_box_color;

                if (parentPage.currentDB.Mon == false)
                    Box2Color = EditSchedulePage.default_box_color;
                else
                    Box2Color = EditSchedulePage.selected_box_color;

                if (parentPage.currentDB.Tue == false)
                    Box3Color = EditSchedulePage.default_box_color;
                else
                    Box3Color = EditSchedulePage.selected_box_color;

                if (parentPage.currentDB.Wed == false)
                    Box4Color = EditSchedulePage.default_box_color;
                else
                    Box4Color = EditSchedulePage.selected_box_color;

                if (parentPage.currentDB.Thu == false)
                    Box5Color = EditSchedulePage.default_box_color;
                else
                    Box5Color = EditSchedulePage.selected_box_color;

                if (parentPage.currentDB.Fri == false)
                    Box6Color = EditSchedulePage.default_box_color;
                else
                    Box6Color = EditSchedulePage.selected_box_color;

                if (parentPage.currentDB.Sat == false)
                    Box7Color = EditSchedulePage.default_box_color;
                else
                    Box7Color = EditSchedulePage.selected_box_color;
            }

            public String TitleName
            {
                get { return titleName; }
                set { titleName = value; OnPropertyChanged("TitleName"); }
            }

            public TimeSpan TimeSet
            {
                get { return timeSet; }
                set { timeSet = value; OnPropertyChanged("TimeSet"); }
            }

            public String ActionStr
            {
                get { return actionStr; }
                set { actionStr = value; OnPropertyChanged("ActionStr"); }
            }

            public int CtrlGroupSelected
            {
                get { return ctrlGroupSelected; }
                // Also copies the picked group's ID into GroupID, which Save validates and stores.
                // An index outside the list's range throws from the indexer.
                set { ctrlGroupSelected = value; OnPropertyChanged("CtrlGroupSelected"); GroupID = itemGroupName[ctrlGroupSelected].GroupID; }
            }

            public int GroupID
            {
                get { return groupID; }
                set { groupID = value; OnPropertyChanged("GroupID"); }
            }

            public Boolean Repeat
            {
                get { return repeat; }
                set { repeat = value; OnPropertyChanged("Repeat"); }
            }

            public String Box1Color
            {
                get { return box1Color; }
                set { box1Color = value; OnPropertyChanged("Box1Color"); }
            }

            public String Box2Color
            {
                get { return box2Color; }
                set { box2Color = value; OnPropertyChanged("Box2Color"); }
            }

            public String Box3Color
            {
                get { return box3Color; }
                set { box3Color = value; OnPropertyChanged("Box3Color"); }
            }

            public String Box4Color
            {
                get { return box4Color; }
                set { box4Color = value; OnPropertyChanged("Box4Color"); }
            }

            public String Box5Color
            {
                get { return box5Color; }
                set { box5Color = value; OnPropertyChanged("Box5Color"); }
            }

            public String Box6Color
            {
                get { return box6Color; }
                set { box6Color = value; OnPropertyChanged("Box6Color"); }
            }

            public String Box7Color
            {
                get { return box7Color; }
                set { box7Color = value; OnPropertyChanged("Box7Color"); }
            }

            public String FailDev
            {
                get { return failDev; }
                set { failDev = value; OnPropertyChanged("FailDev"); }
            }

            public Boolean HaveErr
            {
                get { return haveErr; }
                set { haveErr = value; OnPropertyChanged("HaveErr"); }
            }

            /// <summary>
            /// Bound to the delete control; the page constructor enables it for existing schedules.
            /// </summary>
            public Boolean EnbDelete
            {
                get { return enbDel; }
                set { enbDel = value; OnPropertyChanged("EnbDelete"); }
            }

            public Boolean IsBusy
            {
                get { return busy; }
                set { busy = value; OnPropertyChanged("IsBusy"); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Callers pass the property name explicitly, so the CallerMemberName default is not
            /// relied on.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// id is a ScheduleDB row ID, or -1 to create a new schedule.
        /// </summary>
        public EditSchedulePage(int id)
        {
            InitializeComponent();
            // Assigned before the view model is created, because the view model's constructor
            // chooses between add and edit from scheduleID.
            this.scheduleID = id;
            EditScheduleViewModel = new EditSchedulePageViewModel(this);
            this.BindingContext = EditScheduleViewModel;
            if (id == -1)
            {
                EditScheduleViewModel.EnbDelete = false;
            }
            else
            {
                EditScheduleViewModel.EnbDelete = true;
            }
        }

        /// <summary>
        /// Each box handler flips one weekday on currentDB; nothing reaches the database until
        /// Save.
        /// </summary>
        private void OnBox1Tapped(object sender, EventArgs e)
        {
            currentDB.Sun = !currentDB.Sun;
            EditScheduleViewModel.UpdateDayBox();
        }

        private void OnBox2Tapped(object sender, EventArgs e)
        {
            currentDB.Mon = !currentDB.Mon;
            EditScheduleViewModel.UpdateDayBox();
        }

        private void OnBox3Tapped(object sender, EventArgs e)
        {
            currentDB.Tue = !currentDB.Tue;
            EditScheduleViewModel.UpdateDayBox();
        }

        private void OnBox4Tapped(object sender, EventArgs e)
        {
            currentDB.Wed = !currentDB.Wed;
            EditScheduleViewModel.UpdateDayBox();
        }

        private void OnBox5Tapped(object sender, EventArgs e)
        {
            currentDB.Thu = !currentDB.Thu;
            EditScheduleViewModel.UpdateDayBox();
        }

        private void OnBox6Tapped(object sender, EventArgs e)
        {
            currentDB.Fri = !currentDB.Fri;
            EditScheduleViewModel.UpdateDayBox();
        }

        private void OnBox7Tapped(object sender, EventArgs e)
        {
            currentDB.Sat = !currentDB.Sat;
            EditScheduleViewModel.UpdateDayBox();
        }

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            EditSchedulePageViewModel model = EditSchedulePage.EditScheduleViewModel;

            // An action and a control group are both required; if either is missing, an alert is
            // shown and the page stays open.
            if (model.ActionStr.Length == 0)
            {
                await DisplayAlert("Error", "Please select Action", "OK");
            }
            else if (model.GroupID == -1)
            {
                await DisplayAlert("Error", "Please select Control Group", "OK");
            }
            else
            {
                currentDB.GroupID = model.GroupID;
                currentDB.Repeat = model.Repeat;
                // Packs the time back into one decimal digit per 4 bits: 14:35 becomes 1<<12 |
                // 4<<8 | 3<<4 | 5 = 0x1435. Precedence applies each / and % before its shift, and
                // every shift before the ORs.
                currentDB.Time = model.TimeSet.Hours / 10 << 12 | model.TimeSet.Hours % 10 << 8 | model.TimeSet.Minutes / 10 << 4 | model.TimeSet.Minutes % 10;
                if (model.ActionStr.Equals("Open"))
                    currentDB.Action = false;
                else
                    currentDB.Action = true;
                // The row is written as enabled and unsynced first, so a failed or interrupted
                // send leaves Sync false.
                currentDB.Enable = true;
                currentDB.Sync = false;
                if (this.scheduleID < 0)
                {
                    // ID is reset to 0 before a new row is inserted.
                    currentDB.ID = 0;
                    await HelperDatabase.database.InsertAsync(currentDB);
                }
                else
                {
                    currentDB.ID = this.scheduleID;
                    await HelperDatabase.database.UpdateAsync(currentDB);
                }
                // IsBusy is raised only for the duration of the device send.
                model.IsBusy = true;
                CurtainSetSchedule ctrl = new CurtainSetSchedule();
                // Sends the configuration for the whole control group; a result of 0 is treated as
                // success, and anything else as failure.
                uint result = await ctrl.SendCfg(currentDB.GroupID, 1);
                model.IsBusy = false;
                if (result == 0)
                {
                    // Only a successful send marks the row as synced.
                    currentDB.Sync = true;
                    await HelperDatabase.database.UpdateAsync(currentDB);
                }
                else
                {
                    // Failing device names are joined one per line, written to FailDev with a
                    // direct UPDATE and shown to the user. Sync stays false, so reopening the
                    // schedule shows the error.
                    String failTmp = "";
                    foreach (String i in ctrl.FailDevice)
                    {
                        failTmp += i;
                        failTmp += "\n";
                    }
                    await HelperDatabase.database.QueryAsync<ScheduleDB>("UPDATE [ScheduleDB] SET FailDev=? WHERE ID=?", failTmp, currentDB.ID);
                    await DisplayAlert("Error", "Can't send config to device : \n" + failTmp, "OK");
                    failTmp = null;
                }
                // Reached after both success and failure of the send.
                await Navigation.PopAsync();
            }
        }

        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            // Only existing schedules can be deleted; otherwise the handler just closes the page.
            if (this.scheduleID >= 0)
            {
                var result = await DisplayAlert("Confirm Delete", "Please confirm delete schedule\n", "Confirm", "Cancel");
                if (result == true)
                {
                    // The row is deleted before SendCfg runs for the group currentDB was loaded
                    // with. A send failure is only shown, because there is no row left to store it
                    // on.
                    await HelperDatabase.database.QueryAsync<ScheduleDB>("DELETE FROM [ScheduleDB] WHERE ID=?", this.scheduleID);
                    EditSchedulePageViewModel model = EditSchedulePage.EditScheduleViewModel;
                    model.IsBusy = true;
                    CurtainSetSchedule ctrl = new CurtainSetSchedule();
                    uint result2 = await ctrl.SendCfg(currentDB.GroupID, 1);
                    model.IsBusy = false;
                    if (result2 != 0)
                    {
                        String failTmp = "";
                        foreach (String i in ctrl.FailDevice)
                        {
                            failTmp += i;
                            failTmp += "\n";
                        }
                        await DisplayAlert("Error", "Can't send config to device : \n" + failTmp, "OK");
                    }
                }
            }
            // Runs whether the delete was confirmed, cancelled or not possible.
            await Navigation.PopAsync();
        }

        private async void OnCancelClicked(object sender, EventArgs e)
        {
            // Leaves without saving; weekday toggles made on currentDB are never written.
            await Navigation.PopAsync();
        }
    }
}
