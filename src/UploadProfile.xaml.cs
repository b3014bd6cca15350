/*
 * Page bound to an AccountDB record that saves the entered profile name locally, logs in again and
 * then uploads the profile through ManageProfile. Either button closes the page by popping
 * navigation.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CurtainController {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class UploadProfile : ContentPage {
		
		public UploadProfile() {
			InitializeComponent();
		}

        async void OnUploadClicked(object sender, EventArgs e)
        {
            AccountDB CurData = (AccountDB)this.BindingContext;

            // An empty name stops here, before anything is written or sent.
            if (CurData.Profile.Length == 0)
            {
                await DisplayAlert("Error", "Please enter profile name", "ok");
                return;
            }
            ServerLogin SL = new ServerLogin();
            SL.account = CurData.Name;
            SL.password = CurData.Password;
            // The profile name and DBversion are written to row ID '0' before login, so they stay
            // saved even if the login or upload fails.
            await HelperDatabase.database.QueryAsync<AccountDB>("UPDATE [AccountDB] SET Profile=? WHERE ID = '0'", CurData.Profile);
            await HelperDatabase.database.QueryAsync<AccountDB>("UPDATE [AccountDB] SET DBversion='1.0' WHERE ID = '0'");
            var resp = await SL.Login();
            // A login result of 0 counts as failure, and the upload is skipped.
            if (resp == 0)
            {
                await DisplayAlert("Error", "Re-Login fail", "ok");
            }
            else
            {
                ManageProfile MP = new ManageProfile();
                var respLen = await MP.Upload(CurData.Profile, App.dbNAME, 15);
                // The upload fails if no bytes came back or the reply does not start with ACK; the
                // page still closes.
                if((respLen <= 0) || (String.Compare(MP.Resp,0,"ACK",0,3)!=0))
                    await DisplayAlert("Error", "Upload fail", "ok");
                MP = null;
            }
            await Navigation.PopAsync();
        }

        async void OnCancelClicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }
    }
}
