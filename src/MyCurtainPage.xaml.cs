/*
 * A Xamarin.Forms page that lists curtain control groups from the local database and sends up,
 * stop and down commands to every device in a chosen group. The nested view model reloads the list
 * each time the page appears. A group command is built by grouping the group's device ports by
 * device, sending one encrypted multi-port request per device in parallel, and retrying each send.
 * A bit mask records which sends have not been acknowledged, and the user is shown an alert naming
 * the devices that failed. The shared IsBusy flag blocks new commands and navigation while a send
 * is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CurtainController
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MyCurtainPage : ContentPage
	{
		/// <summary>
		/// Static, so each new page instance replaces the view model used by every handler.
		/// </summary>
		private static MyCurtainPageViewModel MyCurtainPagePageViewModel;
		public MyCurtainPage ()
		{
			InitializeComponent ();
			MyCurtainPagePageViewModel = new MyCurtainPageViewModel(this);
			BindingContext = MyCurtainPagePageViewModel;
		}

		private async void OnItemAdded(object sender, EventArgs e)
		{
			if(MyCurtainPagePageViewModel.IsBusy)
				return;

			// Ignores the tap when an edit page is already on top, so quick repeated taps do not
			// push it twice.
			if(Navigation.NavigationStack[Navigation.NavigationStack.Count-1].GetType() == typeof(EditGroupPage))
				return;

			// Opens the editor with an empty name and position 0 for a new group.
			await MasterMenu.NavPage.PushAsync(new EditGroupPage("", 0));
		}


		protected override void OnAppearing()
		{
			base.OnAppearing();
			MyCurtainPagePageViewModel.RefreshPage();
		}

		async private void OnListItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			if (MyCurtainPagePageViewModel.IsBusy)
			{
				((ListView)sender).SelectedItem = null;
				return;
			}
			// Setting SelectedItem to null below raises this event again with a null item, which
			// ends here.
			if (e.SelectedItem == null)
				return;

			if (Navigation.NavigationStack[Navigation.NavigationStack.Count-1].GetType() == typeof(EditGroupPage))
				return;

			ControlGroupDB data = (ControlGroupDB)e.SelectedItem;
			((ListView)sender).SelectedItem = null;
			await MasterMenu.NavPage.PushAsync(new EditGroupPage(data.Name, data.Position));
		}

		/// <summary>
		/// Replaces the detail with a fresh main page in a new NavigationPage and stores it in
		/// MasterMenu.NavPage. Returning true stops the default back navigation.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			NavigationPage NavPage;

			Page SecondPage = new MasterMenuDetail();
			SecondPage.Title = "Curtain Controller";

			MasterMenu root = (MasterMenu)Application.Current.MainPage;

			NavPage = new NavigationPage(SecondPage);
			MasterMenu.NavPage = NavPage;   // refresh navigate variable
			root.Detail = MasterMenu.NavPage;

			return true;
		}

		private void OnTopBtnTapped(object sender, EventArgs e)
		{

		}

		private void OnStopBtnTapped(object sender, EventArgs e)
		{

		}

		private void OnBottomBtnTapped(object sender, EventArgs e)
		{

		}

		private class MyCurtainPageViewModel : INotifyPropertyChanged
		{
			public ObservableCollection<ControlGroupDB> itemGroupData { get; }
			private MyCurtainPage parentPage;
			private uint FlagRes;
			static private List<string> FailDev = new List<string>();

			public MyCurtainPageViewModel(MyCurtainPage parent)
			{
				parentPage = parent;
				itemGroupData = new ObservableCollection<ControlGroupDB>();
			}

			public void RefreshPage()
			{
				// Rebuilds the list in place so the bound view keeps the same collection, ordered
				// by Position and then Name.
				itemGroupData.Clear();
				List<ControlGroupDB> ListGroup = HelperDatabase.database.QueryAsync<ControlGroupDB>("SELECT * FROM [ControlGroupDB] ORDER BY Position,Name").Result;
				foreach (var list in ListGroup)
					itemGroupData.Add(list);
			}

			async private Task SendCtrl(string uri, int taskno)
			{
				for (int i = 3; i > 0 ; i--)
				{
					CurtainConnect Conn = new CurtainConnect();
					var res = await Conn.SendReq(uri, 5);
					if (res > 0)
					{
						if (String.Compare(Conn.RxData, 0, "ACK", 0, 3) == 0)
						{
							if(taskno < 32)							 
								FlagRes &= ~((uint)1 << taskno);
							break;
						}
					}
				}
			}

			/// <summary>
			/// Makes up to three attempts, each on a new connection. A reply starting with "ACK"
			/// clears this task's bit in FlagRes. The device name is added to FailDev only when the
			/// third attempt also fails.
			/// </summary>
			async private Task SendCtrlCrypt(string devIP, string devName, byte[] req, int taskno)
			{
				for (int i = 3; i > 0; i--)
				{
					CurtainConnect Conn = new CurtainConnect();
					var res = await Conn.SendCryptReq(devIP, req, req.Length, 5);
					if (res > 0)
					{
						if (String.Compare(Conn.RxData, 0, "ACK", 0, 3) == 0)
						{
							if (taskno < 32)
								FlagRes &= ~((uint)1 << taskno);
							break;
						}
					}
					if (i == 1)
						FailDev.Add(devName);
				}
			}

			private async Task SendGroupCmd(CurtainConnect.CryptCmd cmd, int groupID)
			{
				List<Task> Qtask = new List<Task>();
				int taskCount = 0;
				// Each queued device send sets one bit, and its acknowledgement clears it. Any bit
				// left set after all sends finish means at least one failure.
				FlagRes = 0;

				List<DevInGroupDB> ListDevInGroup = HelperDatabase.database.QueryAsync<DevInGroupDB>("SELECT * FROM [DevInGroupDB] WHERE GroupID=?", groupID).Result;
				FailDev.Clear();
				while (ListDevInGroup.Count > 0)
				{
					int ListID = 0;
					int bitMap = 0;

					// combine command for same device ip
					ListID = ListDevInGroup[0].DevPort >> 8;
					// DevPort carries the device ID above the low byte and a 1-based port number
					// in the low byte. For example, 0x0203 gives device 2 and bit value 4.
					bitMap |= 1 << ((ListDevInGroup[0].DevPort & 0xff) - 1);
					ListDevInGroup.Remove(ListDevInGroup[0]);
					// Walks backwards so RemoveAt does not shift entries that are still to be
					// checked.
					for (int i = ListDevInGroup.Count - 1; i >= 0 ; i--)
					{
						if (ListID == (ListDevInGroup[i].DevPort >> 8))
						{
							bitMap |= 1 << ((ListDevInGroup[i].DevPort & 0xff) - 1);
							ListDevInGroup.RemoveAt(i);
						}
					}

					if (bitMap != 0)
					{
						List<WifiDeviceDB> ListDev = HelperDatabase.database.QueryAsync<WifiDeviceDB>("SELECT * FROM [WifiDeviceDB] WHERE ID=?", ListID).Result;
						// Ports of a device that is no longer in the table are dropped without a
						// send or a failure bit.
						if (ListDev.Count == 0)
							continue;

						FlagRes |= (uint) 1 << taskCount;
						var cmdReq = new CurtainConnect().CreateCtrlMult(cmd, bitMap);
						if (cmdReq != null) {
							Qtask.Add(SendCtrlCrypt(ListDev[0].IpAddr, ListDev[0].Name, cmdReq, taskCount));
							taskCount++;
						}
					}
				}

				if(taskCount > 0)
					await Task.WhenAll(Qtask);

				if (FlagRes != 0)
				{
					string strDevFail = "";
					foreach (string name in FailDev)
					{
						strDevFail += name;
						strDevFail += "\n";
					}
					await parentPage.DisplayAlert("Error", "Can't send command to these device : \n" + strDevFail, "OK");
				}
			}

			/// <summary>
			/// Each access builds a new Command. The IsBusy check stops a second group command from
			/// starting while one is running.
			/// </summary>
			public Command UpBtn => new Command(async (p) =>
			{
				if (IsBusy) return;

				var data = (ControlGroupDB)p;
				IsBusy = true;

				await SendGroupCmd(CurtainConnect.CryptCmd.cCtrlTop, data.ID);

				IsBusy = false;
			});

			public Command StopBtn => new Command(async (p) =>
			{
				if (IsBusy) return;

				var data = (ControlGroupDB)p;
				IsBusy = true;

				await SendGroupCmd(CurtainConnect.CryptCmd.cCtrlStop, data.ID);

				IsBusy = false;
			});

			public Command DownBtn => new Command(async (p) =>
			{
				if (IsBusy) return;

				var data = (ControlGroupDB)p;
				IsBusy = true;

				await SendGroupCmd(CurtainConnect.CryptCmd.cCtrlBottom, data.ID);

				IsBusy = false;
			});

			bool busy;
			public bool IsBusy
			{
				get
				{
					return busy;
				}
				set
				{
					busy = value;
					// Notifies bindings so the view can follow the busy state.
					OnPropertyChanged();
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;
			void OnPropertyChanged([CallerMemberName] string propertyName = "")
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
