using System.ComponentModel;

namespace CurtainController
{
	internal class MyAccountHomeViewModel : INotifyPropertyChanged
	{
		//Reference to the parent page
		MyAccountHome parentPage;

		/// <summary>
		/// Name of the account in use at the moment (not logged in )
		/// </summary>
		string accountName = "You're not log in";

		/// <summary>
		/// Name of the account info, in case user is logged in it would be shown the name of the account 
		/// </summary>
		string accountNameInfo = "Account Name : ";

		/// <summary>
		/// Profile currently in use
		/// </summary>
		string profileInfo = "Profile : ";

		string accountBtn1 = "Log In";
		string accountBtn2 = "Create New";
		public MyAccountHomeViewModel(MyAccountHome parent)
		{
			parentPage = parent;
		}

		public string AccountName
		{
			get
			{
				return accountName;
			}

			set
			{
				accountName = value;
				OnPropertyChanged();
			}
		}

		public string AccountNameInfo
		{
			get
			{
				return accountNameInfo;
			}

			set
			{
				// The prefix is added on every set, so writing back a value that was read doubles
				// it: "Ann" reads as "Account Name : Ann", and setting that gives "Account Name :
				// Account Name : Ann".
				accountNameInfo = "Account Name : " +value;
				OnPropertyChanged();
			}
		}

		public string ProfileInfo
		{
			get
			{
				return profileInfo;
			}

			set
			{
				// As with AccountNameInfo, pass only the bare profile name here.
				profileInfo ="Profile : " + value;
				OnPropertyChanged();
			}
		}

		public string AccountBtn1
		{
			get
			{
				return accountBtn1;
			}

			set
			{
				accountBtn1 = value;
				OnPropertyChanged();
			}
		}

		public string AccountBtn2
		{
			get
			{
				return accountBtn2;
			}

			set
			{
				accountBtn2 = value;
				OnPropertyChanged();
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the calling property's name, so setters call this with no
		/// argument.
		/// </summary>
		void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
