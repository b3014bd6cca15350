using System;


using RssdpSample;
using Rssdp.Infrastructure;
using System.Net.Http;

using Xamarin.Forms;
using PCLStorage;
using Plugin.Connectivity;


namespace CurtainController
{
    public partial class MasterMenu : MasterDetailPage
    {
        public MasterMenu()
        {
            InitializeComponent();
			

			
			Page menu = new MasterMenuMaster();
            Detail = new NavigationPage(new MasterMenuDetail());
            Master = menu;

            NavPage = new NavigationPage(((MasterMenuDetail)Detail).ToPage());           
        }

        /// <summary>
        /// Static so other pages can reach it: AddDevicePage pushes the edit page onto it, and
        /// AboutPage replaces it when going back.
        /// </summary>
        static public INavigation NavPage;
        static public Common.Command cmd;

    }

    public partial class App : Application
    {
		String dbPath;
		
		public App(String path)
		{
			// Registered before the first page is created, so the discovery service is in place
			// before any page starts.
			DependencyService.Register<DiscoveryService>();
			dbPath = path;
			
			
			InitializeComponent();
			
			MainPage = new MasterMenu();
		}

		

       
    }
}
