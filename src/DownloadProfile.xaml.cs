/*
 * Shows a page that lists the account's stored server profiles, lets the user download one or, in
 * edit mode, delete one. The nested view model logs in again with the page's credentials, requests
 * the profile list, parses the comma-separated reply into bound list items and keeps the raw reply
 * in lastestDL. Edit toggling rebuilds the list from that cached text without contacting the
 * server. A successful download records the profile name in the local account table and closes the
 * app so the new data is loaded on the next start.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CurtainController
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DownloadProfile : ContentPage
    {
        /// <summary>
        /// Static, so it holds the model of the most recently built page; the handlers below
        /// use it.
        /// </summary>
        static DownloadProfileViewModel DownloadProfileView;
        /// <summary>
        /// Credentials kept here because the view model reads them on every list refresh to log in
        /// again.
        /// </summary>
        public string Account;
        public string Password;
        /// <summary>
        /// Raw text of the last successful list reply, so RefreshPage can rebuild the items
        /// offline.
        /// </summary>
        public string lastestDL = "";
        public DownloadProfile(string account, string password)
        {
            // Account and Password must be set before the view model is built, because its
            // constructor starts GetProfile, which logs in with them at once.
            Account = account;
            Password = password;
            InitializeComponent();
            DownloadProfileView = new DownloadProfileViewModel(this);
            BindingContext = DownloadProfileView;
        }
        private void OnEditClick(System.Object sender, System.EventArgs e)
        {
            var dmodel = DownloadProfileView;
            // ItemProfile does not raise change notifications, so flipping the mode alone would
            // not show or hide the delete buttons; RefreshPage rebuilds every item with the new
            // ShowDel value.
            dmodel.EditNow = !dmodel.EditNow;
            dmodel.RefreshPage();
        }
        async void OnListProfileSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                string  DLname = (e.SelectedItem as DownloadProfileViewModel.ItemProfile).Name;
                string DLdate = (e.SelectedItem as DownloadProfileViewModel.ItemProfile).Date;
                string DLpath = (e.SelectedItem as DownloadProfileViewModel.ItemProfile).Path;
                ((ListView)sender).SelectedItem = null;
                bool answer = await DisplayAlert("Confirm", "Please confirm to download profile:" + DLname, "Confirm", "Cancel");
                if (answer == true)
                {
                    var model = DownloadProfileView;
                    model.IsDownload = true;
                    // Download returns a byte count; any value above zero is treated as success.
                    int nBytes = await (new ServerDownloadProfile()).Download(DLpath, 15);
                    if (nBytes > 0)
                    {
                        // Stores the chosen profile name in the single account row whose ID is
                        // '0'.
                        await HelperDatabase.database.QueryAsync<AccountDB>("UPDATE [AccountDB] SET Profile=? WHERE ID = '0'", DLname);
                        await DisplayAlert("Success", "Application will close now. Please re-open to use new profile data", "ok");
                        DependencyService.Get<IFileHelper>().CloseApp();
                    }
                    else
                    {
                        await DisplayAlert("Error", "Download fail", "ok");
                    }
                    // Reached only on failure or cancellation paths, since success closes the app
                    // first; the list is then reloaded from the server.
                    model.IsDownload = false;
                    model.GetProfile();
                }
            }
        }
        class DownloadProfileViewModel : INotifyPropertyChanged
        {
            public class ItemProfile
            {
                public string Name { get; set; }
                public string Date { get; set; }
                public string Path { get; set; }
                public bool ShowDel { get; set; }
            }
            /// <summary>
            /// Bound list contents, refilled in place by GetProfile and RefreshPage.
            /// </summary>
            public ObservableCollection<ItemProfile> itemProfile { get; }
            DownloadProfile parentPage;
            string progress;
            bool busy;
            bool download;
            bool editNow = false;
            string editText = "Edit";
            bool showEdit = false;
            #region properties
            public DownloadProfileViewModel(DownloadProfile parent)
            {
                this.parentPage = parent;
                GetListProfileCommand = new Command(GetProfile);
                this.itemProfile = new ObservableCollection<ItemProfile>();
                IsBusy = true;
                Progress = "Get profiles list";
                GetProfile();
            }
            public string Progress
            {
                get
                {
                    return progress;
                }
                set
                {
                    progress = value;
                    OnPropertyChanged("Progress");
                }
            }
            public bool IsBusy
            {
                get
                {
                    return busy;
                }
                set
                {
                    busy = value;
                    OnPropertyChanged("IsBusy");
                }
            }
            public bool IsDownload
            {
                get
                {
                    return download;
                }
                set
                {
                    download = value;
                    OnPropertyChanged("IsDownload");
                }
            }
            public string EditText
            {
                get
                {
                    return editText;
                }
                set
                {
                    editText = value;
                    OnPropertyChanged("EditText");
                }
            }
            public bool EditNow
            {
                get
                {
                    return editNow;
                }
                set
                {
                    editNow = value;
                    // Keeps the toolbar label in step with the mode: "Done" while editing, "Edit"
                    // otherwise.
                    if (value)
                        EditText = "Done";
                    else
                        EditText = "Edit";
                    OnPropertyChanged("EditNow");
                }
            }
            public bool ShowEdit
            {
                get
                {
                    return showEdit;
                }
                set
                {
                    showEdit = value;
                    OnPropertyChanged("ShowEdit");
                }
            }
            #endregion
            public ICommand GetListProfileCommand { get; }
            /// <summary>
            /// Runs as async void, so callers cannot await it; IsBusy is true for its whole run and
            /// is reset at the end on every path.
            /// </summary>
            public async void GetProfile()
            {
                IsBusy = true;
                itemProfile.Clear();
                // A fresh login is made before each list request; a result of 0 means it failed
                // and no list is requested.
                int result = await (new ServerLogin() { account = parentPage.Account, password = parentPage.Password }.Login());
                if (0 == result)
                {
                    await parentPage.DisplayAlert("Error", "Re-Login fail", "ok");
                    Progress = "Log in error";
                }
                else
                {
                    ServerConnect cli = new ServerConnect();
                    // The session ID set by the login is sent as the id parameter; the second
                    // argument is 15.
                    result = await cli.SendReq("listOfProfile.php?id=" + App.netvar.SessionID, 15);
                    if (result > 0)
                    {
                        // Any reply whose first four characters are not "NACK" is treated as a
                        // profile list.
                        if (String.Compare(cli.RxData, 0, "NACK", 0, 4) != 0)
                        {
                            ShowEdit = true;
                            parentPage.lastestDL = cli.RxData;
                            // Splitting on both CR and LF with empty entries removed means CRLF
                            // line ends produce no blank items.
                            foreach (string line in cli.RxData.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                            {
                                // Empty fields are dropped, so later fields shift left: "a,,p"
                                // gives Name "a" and Date "p" with an empty Path. Fields after the
                                // third are ignored and missing ones stay empty.
                                string[] fields = line.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                                int n = 0; string profileN = ""; string profileD = ""; string profileP = "";
                                foreach (string w in fields)
                                {
                                    switch (n)
                                    {
                                        case 0: profileN = w; break;
                                        case 1: profileD = w; break;
                                        case 2: profileP = w; break;
                                    }
                                    n++;
                                }
                                // New items take the current edit mode, so delete buttons appear
                                // only if editing was already on.
                                itemProfile.Add(new ItemProfile() { Name = profileN, Date = profileD, Path = profileP, ShowDel = editNow});
                            }
                            Progress = "Select profile to download";
                        }
                        else
                        {
                            // A NACK reply clears the cache and leaves edit mode, hiding the edit
                            // control as there is nothing to edit.
                            this.parentPage.lastestDL = "";
                            this.EditNow = false;
                            this.ShowEdit = false;
                        }
                    }
                    else
                        Progress = "Can't download profile";
                    cli = null;
                }
                IsBusy = false;
            }
            public void RefreshPage()
            {
                itemProfile.Clear();
                // Rebuilds from the cached reply with the same parsing as GetProfile, but with no
                // login or network request.
                if (String.Compare(parentPage.lastestDL, 0, "NACK", 0, 3) != 0)
                {
                    foreach (string line in parentPage.lastestDL.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] fields = line.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        int n = 0; string profileN = ""; string profileD = ""; string profileP = "";
                        foreach (string w in fields)
                        {
                            switch (n)
                            {
                                case 0: profileN = w; break;
                                case 1: profileD = w; break;
                                case 2: profileP = w; break;
                            }
                            n++;
                        }
                        itemProfile.Add(new ItemProfile() { Name = profileN, Date = profileD, Path = profileP, ShowDel = editNow });
                    }
                }
            }
            /// <summary>
            /// Each access of this property builds a new Command; the parameter is the ItemProfile
            /// of the tapped row.
            /// </summary>
            public Command DelProfile
            {
                get
                {
                    return new Command(async (p) =>
                    {
                        var profile = (ItemProfile)p;
                        // Taps are ignored unless the item was built while edit mode was on.
                        if (profile.ShowDel == true)
                        {
                            bool answer = await parentPage.DisplayAlert("Confirm", "Please confirm to delete profile:" + profile.Name, "Confirm", "Cancel");
                            if (answer == true)
                            {
                                IsDownload = true;
                                ServerConnect cli = new ServerConnect();
                                // op=2 with the escaped profile name asks the server to delete it;
                                // a null name is sent as empty.
                                int result = await cli.SendReq("manageProfile.php?op=2&n=" + Uri.EscapeDataString(profile.Name ?? "") + "&id=" + App.netvar.SessionID, 15);
                                // Failure is either no reply (result of zero or less) or a reply
                                // not starting with "ACK".
                                if ((result <= 0) || (String.Compare(cli.RxData, 0, "ACK", 0, 3) != 0))
                                {
                                    await parentPage.DisplayAlert("Error", "Delete profile fail!", "ok");
                                }
                                // The list is reloaded whether or not the delete worked; because
                                // GetProfile is not awaited, IsDownload is cleared before the
                                // reload finishes.
                                GetProfile();
                                IsDownload = false;
                                cli = null;
                            }
                        }
                    });
                }
            }
            #region property changed
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling property's name when none is passed; the
            /// setters here all pass it explicitly.
            /// </summary>
            void OnPropertyChanged([CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion
        }
    }
}
