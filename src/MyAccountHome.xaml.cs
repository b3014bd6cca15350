/*
 * Shows the account page, treating a stored AccountDB row with ID '0' as the logged-in account.
 * OnAppearing reads that row, fills the shared static view model and sets the logon flag; with no
 * row it switches to the logged-out state instead. Every click handler checks logon to pick its
 * action: the account buttons open log-in, create, change-password or log-out flows, while
 * download and upload need a logged-in account. The two reset handlers ask for confirmation twice,
 * clear database tables and then close the app.
 */
using System;
using System.Net.Http;
using System.Linq;
using Rssdp;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CurtainController
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MyAccountHome : ContentPage
	{
		/// <summary>
		/// Holds the row loaded in OnAppearing; the download and upload handlers pass its name,
		/// password or the whole object to the next page.
		/// </summary>
		AccountDB CurrentAccount = new AccountDB();
		public bool logon;
		/// <summary>
		/// Static, so each new page instance replaces it, and all handlers and LogoutAccount read
		/// whichever instance was created last.
		/// </summary>
		private static MyAccountHomeViewModel MyAccountHomePageViewModel;

		public MyAccountHome ()
		{
			InitializeComponent ();
			// Link Binding Context with constructor process and exclude IOS not surpport error
			// Step 1
			MyAccountHomePageViewModel = new MyAccountHomeViewModel(this);
			// Step 2
			this.BindingContext = MyAccountHomePageViewModel;
		}
		// Override for page appearing activity
		protected async override  void OnAppearing()
		{
			base.OnAppearing();    

			// Only the row with ID '0' counts; if several match, the loop below takes the first
			// and breaks.
			var resulting = await HelperDatabase.database.QueryAsync<AccountDB>("SELECT * from [AccountDB] WHERE ID = '0'");
			if (resulting.Count != 0)
			{
				foreach (AccountDB itemx in resulting)
				{
					CurrentAccount = itemx;
					// Get global view model
					var vm = MyAccountHomePageViewModel;

					vm.AccountName = itemx.Name;
					vm.AccountNameInfo = itemx.Name;
					vm.ProfileInfo = itemx.Profile;
					vm.AccountBtn1 = "Change Password";
					vm.AccountBtn2 = "Log Out";
					logon = true;
					break;
				}
			}
			else
			{
				// Also clears the session ID, so any earlier session is dropped when no stored
				// account is found.
				LogoutAccount();
			}
		}

		void LogoutAccount()
		{
			// Get global view model
			var vm = MyAccountHomePageViewModel;

			vm.AccountName = "You're not log in";
			vm.AccountNameInfo = "";
			vm.ProfileInfo = "";
			vm.AccountBtn1 = "Log In";
			vm.AccountBtn2 = "Create New";
			logon = false;
			// Delete temporary memory value
			App.netvar.SessionID = "";
		}

		// OnClick engin
		async void OnAccountBtn1(object sender, EventArgs e)
		{
			if (logon != true)
			{
				// Create temporay data to storge data info
				AccountDB account = new AccountDB();
				// The Profile text is the only difference between this push and the one from the
				// second button, which sets "Create new user".
				account.Profile = "Log In";
				await MasterMenu.NavPage.PushAsync(new LoginPage { BindingContext = account });
			}
			else
			{
				var vm = MyAccountHomePageViewModel;
				// Create temporay data to storge data info
				AccountDB account = new AccountDB();
				// The name comes from the view model rather than CurrentAccount; the password and
				// profile are sent empty.
				account.Name = vm.AccountName;
				account.Password = "";
				account.Profile = "";
				await MasterMenu.NavPage.PushAsync(new ChangePasswdPage { BindingContext = account });
			}
		}
		async void OnAccountBtn2(object sender, EventArgs e)
		{
			if (logon != true)
			{
				// Create temporay data to storge data info
				AccountDB account = new AccountDB();
				account.Profile = "Create new user";
				await MasterMenu.NavPage.PushAsync(new LoginPage { BindingContext = account });
			}
			else
			{
				// Don't remove data login data, for next auto login
				await HelperDatabase.database.QueryAsync<AccountDB>("DELETE FROM [AccountDB] WHERE ID = '0'");
				// Runs after the row is deleted, so the next OnAppearing also finds no row and
				// stays logged out.
				LogoutAccount();
			}
		}
		async void OnDownloadClicked(object sender, EventArgs e)
		{
			if (logon != true)
			{
				await DisplayAlert("Error", "Please log in", "OK");
			}
			else
			{
				await MasterMenu.NavPage.PushAsync(new DownloadProfile(CurrentAccount.Name, CurrentAccount.Password));
			}
		}
		async void OnUploadClicked(object sender, EventArgs e)
		{
			if (logon != true)
			{
				await DisplayAlert("Error", "Please log in", "OK");
			}
			else
			{
				await MasterMenu.NavPage.PushAsync(new UploadProfile { BindingContext = CurrentAccount });
			}
		}

		protected override bool OnBackButtonPressed()
		{
			// Rebuilds the detail as a fresh navigation stack, and returning true stops the
			// default back navigation. The cast throws if MainPage is not a MasterMenu.
			Page page2 = new MasterMenuDetail();
			page2.Title = "Curtain Controller";
			MasterMenu rootPage = (MasterMenu)Application.Current.MainPage;
			MasterMenu.NavPage = new NavigationPage(page2);
			rootPage.Detail = MasterMenu.NavPage;
			return true;
		}
		async void OnResetCfgClicked(object sender, EventArgs e)
		{
			 // Config reset clears the group, device-in-group and schedule tables. It keeps
			 // WifiDeviceDB and AccountDB.
			 if (await DisplayAlert("Warnning", "Reset will remove config data\n", "Confirm" ,"Cancel"))
			{
				if (await DisplayAlert("Re-Confirm", "Please re-confirm to delete config data\n", "Confirm", "Cancel"))
				{
					// Restore data base
					await HelperDatabase.database.QueryAsync<ControlGroupDB>("DELETE FROM [ControlGroupDB]");
					await HelperDatabase.database.QueryAsync<DevInGroupDB>("DELETE FROM [DevInGroupDB]");
					await HelperDatabase.database.QueryAsync<ScheduleDB>("DELETE FROM [ScheduleDB]");

					await DisplayAlert("Success", "Application will close now.", "ok");
					DependencyService.Get<IFileHelper>().CloseApp();
				}
			}
		}
		async void OnResetAllClicked(object sender, EventArgs e)
		{
			// Full reset additionally clears WifiDeviceDB; AccountDB is kept here too, so the
			// stored login survives.
			if (await DisplayAlert("Warnning", "Reset will remove all data setting!!!\n", "Confirm" ,"Cancel"))
			{
				if (await DisplayAlert("Re-Confirm", "Please re-confirm to delete all data\n", "Confirm", "Cancel"))
				{
					// Restore data base
					await HelperDatabase.database.QueryAsync<WifiDeviceDB>("DELETE FROM [WifiDeviceDB]");
					await HelperDatabase.database.QueryAsync<ControlGroupDB>("DELETE FROM [ControlGroupDB]");
					await HelperDatabase.database.QueryAsync<DevInGroupDB>("DELETE FROM [DevInGroupDB]");
					await HelperDatabase.database.QueryAsync<ScheduleDB>("DELETE FROM [ScheduleDB]");

					await DisplayAlert("Success", "Application will close now.", "ok");
					// The app closes through the platform service only after the success alert is
					// dismissed.
					DependencyService.Get<IFileHelper>().CloseApp();
				}
			}
		}
		void Button_Clicked(object sender, EventArgs e)
		{

		}
	}
}
