/*
 * Lists the saved curtain schedules and lets the user toggle, add or edit them. On each
 * appearance, RefreshPage turns every ScheduleDB row into an ItemSchedule for display. Flipping a
 * row's ListSwitch runs EnableChanged, which stores the new Enable value, sends the group's config
 * through CurtainSetSchedule and records success in Sync or the failing devices in FailDev, then
 * reloads the list. Every handler reaches the view model through one static field, which the
 * newest SchedulePage constructor replaces.
 */
using PCLStorage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading.Tasks;


namespace CurtainController
{
    /// <summary>
    /// One display row, filled only by RefreshPage from a ScheduleDB row and its control group.
    /// </summary>
    public class ItemSchedule
    {
        public int ID { get; set; }
        public string GroupName { get; set; }
        public string TimeSet { get; set; }
        public string Action { get; set; }
        public bool Enable { get; set; }
        /// <summary>
        /// EnableChanged acts only when Enable differs from this value; RefreshPage sets both to
        /// the stored value, so rows it has just built send nothing.
        /// </summary>
        public bool OldEnable { get; set; }
        public string Repeat { get; set; }
        /// <summary>
        /// Box1Color to Box7Color stand for Sunday to Saturday, in that order, as RefreshPage fills
        /// them.
        /// </summary>
        public string Box1Color { get; set; }
        public string Box2Color { get; set; }
        public string Box3Color { get; set; }
        public string Box4Color { get; set; }
        public string Box5Color { get; set; }
        public string Box6Color { get; set; }
        public string Box7Color { get; set; }
        /// <summary>
        /// True while the database row's Sync flag is false, that is, the last config send has not
        /// succeeded.
        /// </summary>
        public bool IsError { get; set; }
    }
    /// <summary>
    /// Switch that carries the ItemSchedule of its own row, so EnableChanged can find the row from
    /// the event sender.
    /// </summary>
    public class ListSwitch : Xamarin.Forms.Switch
    {
        /// <summary>
        /// One-way bindable property with a null default; EnableChanged ignores a switch that has
        /// no item.
        /// </summary>
        public static readonly BindableProperty ConfigurationItemProperty =
          BindableProperty.Create("ConfigurationItem", typeof(ItemSchedule),
            typeof(ListSwitch), null, BindingMode.OneWay, null, null, null, null, null);

        public ItemSchedule ConfigurationItem
        {
            get { return (ItemSchedule)this.GetValue(ConfigurationItemProperty); }
            set { this.SetValue(ConfigurationItemProperty, value); }
        }
    }
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SchedulePage : ContentPage
    {
        private const string default_box_color = "White";
        private const string selected_box_color = "LightPink";
        /// <summary>
        /// Static, so it is shared by all instances, and EnableChanged and OnAppearing use
        /// whichever view model the most recent constructor created.
        /// </summary>
        private static SchedulePageViewModel ScheduleViewModel;

        public SchedulePage()
        {
            InitializeComponent();
            ScheduleViewModel = new SchedulePageViewModel(this);
            BindingContext = ScheduleViewModel;
        }
        private async void OnScheduleAdded(object sender, EventArgs e)
        {
            var stack = Navigation.NavigationStack;
            // If an EditSchedulePage is already on top of the stack, a repeated tap does not push
            // a second one.
            if (stack[stack.Count - 1].GetType() == typeof(EditSchedulePage))
                return;
            var listControl = await HelperDatabase.database.QueryAsync<ControlGroupDB>("SELECT * FROM [ControlGroupDB]");
            // A schedule needs a control group, so with none in the database the user gets an
            // alert and no editor opens.
            if(listControl.Count == 0)
            {
                await DisplayAlert("Error", "Not have any control group", "OK");                
                return;
            }
            // Passes -1 rather than an existing schedule ID.
            await MasterMenu.NavPage.PushAsync(new EditSchedulePage(-1));
        }
        private async void EnableChanged(object sender, ToggledEventArgs e)
        {
            var item = ((ListSwitch)sender).ConfigurationItem;
            // OldEnable is updated before the first await, so another Toggled event during the
            // sends does not send the same change again.
            if (item != null && item.OldEnable != item.Enable)
            {
                var pageModel = ScheduleViewModel;
                pageModel.IsBusy = true;
                item.OldEnable = item.Enable;
                var ScheduleList = await HelperDatabase.database.QueryAsync<ScheduleDB>("SELECT * FROM [ScheduleDB] WHERE ID = ?", item.ID);
                foreach (ScheduleDB sItem in ScheduleList)
                {
                    sItem.Enable = item.Enable;
                    // Sync is saved as false before sending, so the row still shows as an error if
                    // the send fails or never finishes.
                    sItem.Sync = false;
                    await HelperDatabase.database.UpdateAsync(sItem);
                    CurtainSetSchedule setCfg = new CurtainSetSchedule();

                    // A return value of 0 is taken as success; any other value leaves Sync false.
                    if (await setCfg.SendCfg(sItem.GroupID, 1) == 0)
                    {
                        sItem.Sync = true;
                        await HelperDatabase.database.UpdateAsync(sItem);
                    }
                    else
                    {
                        // Joins the failed device names with a newline after each one; for
                        // example, ["A","B"] gives "A\nB\n", which is saved in FailDev and shown
                        // in the alert.
                        string ErrorInfo = "";
                        foreach (string cItem in setCfg.FailDevice)
                        {
                            ErrorInfo += cItem;
                            ErrorInfo += "\n";
                        }
                        await HelperDatabase.database.QueryAsync<ScheduleDB>("UPDATE [ScheduleDB] SET FailDev=? WHERE ID=?", ErrorInfo, item.ID);
                        await DisplayAlert("Error", "Can't send config to device : \n" + ErrorInfo, "OK");
                        ErrorInfo = null;
                    }
                    setCfg = null;
                }
                // RefreshPage is async void and is not awaited, so IsBusy turns false before the
                // reload has finished.
                pageModel.RefreshPage();
                pageModel.IsBusy = false;
                pageModel = null;
            }
        }

        class SchedulePageViewModel : INotifyPropertyChanged
        {
            bool busy;
            SchedulePage parentPage;
            /// <summary>
            /// The collection instance is never replaced, only cleared and refilled, so a view
            /// bound to it keeps receiving change notifications.
            /// </summary>
            public ObservableCollection<ItemSchedule> itemScheduleData { get; }

            public SchedulePageViewModel(SchedulePage parent)
            {
                parentPage = parent;
                itemScheduleData = new ObservableCollection<ItemSchedule>();
            }
            public async void RefreshPage()
            {
                // The list is rebuilt from the database every time, so local row state is
                // discarded. The rows are swapped in at the end, so overlapping reloads don't
                // add them twice.
                var rows = new List<ItemSchedule>();
                var ScheduleList = await HelperDatabase.database.QueryAsync<ScheduleDB>("SELECT * FROM [ScheduleDB]");

                foreach (ScheduleDB item in ScheduleList)
                {
                    ItemSchedule nItem = new ItemSchedule();
                    nItem.ID = item.ID;
                    // Time holds four 4-bit digits HHMM; for example, 0x0730 gives 0, 7, 3 and 0,
                    // and so "07:30".
                    nItem.TimeSet = (item.Time >> 12).ToString() + ((item.Time >> 8) & 0xf).ToString() + ":" + ((item.Time >> 4) & 0xf).ToString() + (item.Time & 0xf).ToString();
                    nItem.Enable = item.Enable;
                    nItem.OldEnable = item.Enable;
                    nItem.IsError = (!item.Sync);
                    if (item.Repeat) 
                        nItem.Repeat = "Repeat";
                    else 
                        nItem.Repeat = "";
                    if (item.Sun) nItem.Box1Color= selected_box_color; else nItem.Box1Color = default_box_color;
                    if (item.Mon) nItem.Box2Color = selected_box_color; else nItem.Box2Color = default_box_color;
                    if (item.Tue) nItem.Box3Color = selected_box_color; else nItem.Box3Color = default_box_color;
                    if (item.Wed) nItem.Box4Color = selected_box_color; else nItem.Box4Color = default_box_color;
                    if (item.Thu) nItem.Box5Color = selected_box_color; else nItem.Box5Color = default_box_color;
                    if (item.Fri) nItem.Box6Color = selected_box_color; else nItem.Box6Color = default_box_color;
                    if (item.Sat) nItem.Box7Color = selected_box_color; else nItem.Box7Color = default_box_color;
                    // Takes the name of the first matching control group; if there is none,
                    // GroupName stays null.
                    var ControlName = await HelperDatabase.database.QueryAsync<ControlGroupDB>("SELECT * FROM [ControlGroupDB] WHERE ID=?", item.GroupID);
                    foreach(ControlGroupDB i in ControlName)
                    {
                        nItem.GroupName = i.Name;
                        break;
                    }
                    // A false Action is shown as "Open" and a true one as "Close".
                    if (!item.Action) 
                        nItem.Action = "Open";
                    else 
                        nItem.Action = "Close";
                    rows.Add(nItem);
                }
                itemScheduleData.Clear();
                foreach (ItemSchedule row in rows)
                    itemScheduleData.Add(row);

                ScheduleList = null;
                await Task.Delay(500);
            }

            public bool IsBusy
            {
                get { return busy; }
                // Raises PropertyChanged on every set, even when the value is the same.
                set {
                    busy = value;
                    OnPropertyChanged("IsBusy");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName supplies the caller's name when no name is passed; IsBusy passes
            /// its name explicitly.
            /// </summary>
            void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            var pageModel = ScheduleViewModel;
            // Reloads on every appearance, so changes made in EditSchedulePage show after
            // returning.
            pageModel.RefreshPage();
        }

        private async void OnListItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The selection is cleared before navigating, so tapping the same row again raises the
            // event again; the top-of-stack check works as in OnScheduleAdded.
            if (e.SelectedItem != null && Navigation.NavigationStack is IReadOnlyList<Page> stack && !(stack[stack.Count - 1].GetType() == typeof(EditSchedulePage)))
            {
                var stackedItem = (ItemSchedule)e.SelectedItem;
                ((ListView)sender).SelectedItem = null;
                await MasterMenu.NavPage.PushAsync(new EditSchedulePage(stackedItem.ID));
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Instead of popping, swaps the MasterMenu detail for a new NavigationPage rooted at
            // MasterMenuDetail; returning true cancels the default back action, and the code
            // requires the main page to be a MasterMenu.
            Page NextPage = new MasterMenuDetail();
            NextPage.Title = "Curtain Controller";
            MasterMenu RootPage = (Application.Current.MainPage as MasterMenu);
            MasterMenu.NavPage = new NavigationPage(NextPage);
            RootPage.Detail = MasterMenu.NavPage;
            return true;
        }

    }
}
