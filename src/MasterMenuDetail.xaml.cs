/*
 * Builds a tile menu page that warns the user about connectivity whenever it appears and, on each
 * tile tap, opens a different page as the master-detail app's detail view. Every tap handler
 * creates a fresh page, sets its title and passes it to NewDetailPage, which wraps it in a new
 * NavigationPage and installs that as the Detail of the application's MasterMenu main page.
 */
using System;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Connectivity;

namespace CurtainController
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MasterMenuDetail : ContentPage
	{
		public MasterMenuDetail()
		{
			InitializeComponent();
		}

		protected async override void OnAppearing()
		{
			base.OnAppearing();

			// Two cases give different alerts: no connection at all, or a connection whose types
			// do not include WiFi.
			if (CrossConnectivity.Current.IsConnected)
			{
				if (!CrossConnectivity.Current.ConnectionTypes.Contains(Plugin.Connectivity.Abstractions.ConnectionType.WiFi))
					await DisplayAlert("Info", "Please enable wifi", "ok");
			}
			else
				await DisplayAlert("Info", "Please check wifi conectivity", "ok");
		}

		/// <summary>
		/// Requires Application.Current.MainPage to be a MasterMenu, or the cast throws. Each call
		/// replaces the previous navigation stack and also stores the new one in the static
		/// MasterMenu.NavPage.
		/// </summary>
		private static void NewDetailPage(Page page)
		{
			var MMrootPage = 
				(MasterMenu)Application.Current.MainPage;
			MasterMenu.NavPage = new NavigationPage(page);
			MMrootPage.Detail = MasterMenu.NavPage;
		}

		/// <summary>
		/// The title is set before navigation so the new NavigationPage bar shows it.
		/// </summary>
		void OnBox1Tapped(object sender, EventArgs e)
		{
			var MyCurtainpage = new MyCurtainPage();
			MyCurtainpage.Title = "My Curtain";
			NewDetailPage(MyCurtainpage);
		}

		void OnBox2Tapped(object sender, EventArgs e)
		{
			var SchedulePage = new SchedulePage();
			SchedulePage.Title = "Schedule";
			NewDetailPage(SchedulePage);
		}

		void OnBox3Tapped(object sender, EventArgs e)
		{
			var DeviceManager = new DeviceManager();
			DeviceManager.Title = "Device Manager";
			NewDetailPage(DeviceManager);
		}
		void OnBox4Tapped(object sender, EventArgs e)
		{
			var DirectCtrlPage = new DirectCtrlPage();
			DirectCtrlPage.Title = "Direct Control";
			NewDetailPage(DirectCtrlPage);
		}

		void OnBox5Tapped(object sender, EventArgs e)
		{
			var AccountSettingPage = new MyAccountHome();
			AccountSettingPage.Title = "My Account";
			NewDetailPage(AccountSettingPage);
		}

		void OnBox6Tapped(object sender, EventArgs e)
		{
			var AboutPage = new AboutPage();
			AboutPage.Title = "About";
			NewDetailPage(AboutPage);
		}

		}
}
