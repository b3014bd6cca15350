/*
 * Builds the app's slide-out navigation shell, where picking a menu entry swaps the detail area
 * for a new page of the entry's target type. MasterMenu hooks the menu list exposed by
 * MasterMenuMaster and keeps the current detail's NavigationPage in a static field. The menu's
 * view model supplies a fixed list of entries and an account name that a messaging subscription
 * keeps updated. Each entry carries the page type to create and the title to give it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;

namespace CurtainController
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterMenu : MasterDetailPage
    {
        /// <summary>
        /// Public and static, so code outside this page can reach the current detail stack; it is
        /// replaced on every menu pick, so a copy kept earlier may refer to a stack no longer
        /// shown.
        /// </summary>
        public static NavigationPage NavPage;

        public MasterMenu()
        {
            InitializeComponent();

            // The menu and the home detail come from MasterMenu.xaml; NavPage is the detail's stack.
            MasterPage.ListView.ItemSelected += ListView_ItemSelected;
            // The cast throws if Detail is not a NavigationPage.
            NavPage = (NavigationPage)Detail;
        }

        void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as MasterMenuMenuItem;

            // Clearing the selection below raises ItemSelected again with a null item; this return
            // stops that second call from building a page.
            if (item == null)
                return;

            // The target type needs a public parameterless constructor, and a new page is made on
            // each pick, so an earlier page's state is not kept.
            var page = (Page)Activator.CreateInstance(item.TargetType);
            page.Title = item.Title;

            // A new NavigationPage per pick discards the previous back stack.
            NavPage = new NavigationPage(page);
            Detail = NavPage;

            // Clearing the selection lets the same entry be picked again.
            MasterPage.ListView.SelectedItem = null;
            IsPresented = false;
        }
    }

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterMenuMaster : ContentPage
    {
        /// <summary>
        /// Gives MasterMenu access to the list so it can subscribe to selection.
        /// </summary>
        public ListView ListView { get { return ListViewMenuItems; } }

        public MasterMenuMaster()
        {
            InitializeComponent();

            BindingContext = new MasterMenuMasterViewModel();
        }

        class MasterMenuMasterViewModel: INotifyPropertyChanged
        {
            public ObservableCollection<MasterMenuMenuItem> MenuItems { get; }
            /// <summary>
            /// Shown until an account-info message arrives.
            /// </summary>
            string accountName = "Curtain Controller";
            public MasterMenuMasterViewModel()
            {
                MessagingCenter.Subscribe<App.UpnpMsg.AccountInfo>(this,App.UpnpMsg.ACCOUNT_INFO, (sender) =>
                {
                    AccountName = sender.Name;
                });

                MenuItems = new ObservableCollection<MasterMenuMenuItem>(new[]
                {
                    new MasterMenuMenuItem { Id = 0, Menu = "Home", Title="Curtain Controller", TargetType = typeof(MasterMenuDetail)},
                    new MasterMenuMenuItem { Id = 1, Menu = "My Curtain", Title="My Curtain", TargetType = typeof(MyCurtainPage)},
                    new MasterMenuMenuItem { Id = 2, Menu = "Schedule", Title="Schedule", TargetType = typeof(SchedulePage)},
                    new MasterMenuMenuItem { Id = 3, Menu = "Device Manager", Title="Device Manager", TargetType = typeof(DeviceManager)},
                    new MasterMenuMenuItem { Id = 4, Menu = "Direct Control", Title="Direct Control", TargetType = typeof(DirectCtrlPage)},
                    new MasterMenuMenuItem { Id = 5, Menu = "My Account", Title = "My Account", TargetType = typeof(MyAccountHome)},
                    new MasterMenuMenuItem { Id = 6, Menu = "About", Title="About", TargetType = typeof(AboutPage)},
 
                });
            }
            
            public string AccountName
            {
                get
                {
                    return this.accountName;
                }
                set
                {
                    // A null or empty name falls back to the default, so a Name of "" shows
                    // "Curtain Controller".
                    if (string.IsNullOrEmpty(value))
                    {
                        accountName = "Curtain Controller";
                    }
                    else
                    {
                        accountName = value;
                    }

                    // Raised even when the value is unchanged.
                    OnPropertyChanged("AccountName");
                }
            }

            #region INotifyPropertyChanged Implementation
            public event PropertyChangedEventHandler PropertyChanged;
            void OnPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            #endregion
        }
    }

    public class MasterMenuMenuItem
    {
        public MasterMenuMenuItem()
        {
            // Default page for an entry that sets no target type.
            TargetType = typeof(MasterMenuDetail);
        }
        public int Id { get; set; }
        public string Title { get; set; }
        public string Menu { get; set; }
        public string IconSource { get; set; }
        public Type TargetType { get; set; }
    }

}
