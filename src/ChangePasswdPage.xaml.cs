/*
 * Sends a password change for the bound AccountDB to the server, passing Name, Password and
 * Profile as the new password, then stores Profile in the local account row on success and returns
 * to the previous page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace CurtainController
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class ChangePasswdPage : ContentPage
  {
    public ChangePasswdPage()
    {
      InitializeComponent();
    }
    private async void OnChgPasswdClicked(object sender, EventArgs e)
    {
      AccountDB thisAccont = (AccountDB)BindingContext;
      ServerConnect conn = new ServerConnect();
      int status = 0;

      status = await conn.SendReq("manageUser.php?op=e&n="+Uri.EscapeDataString(thisAccont.Name ?? "")+"&p="+Uri.EscapeDataString(thisAccont.Password ?? "")+"&np="+Uri.EscapeDataString(thisAccont.Profile ?? ""), 15);
      // Success needs a positive status and a reply starting with ACK; otherwise status becomes 0
      // so one alert covers both failures.
      if (status > 0)
      {
        if (String.Compare(conn.RxData, 0, "ACK", 0, 3) == 0)
        {
          await HelperDatabase.database.QueryAsync<AccountDB>("UPDATE [AccountDB] SET Password = ? WHERE ID = '0'", thisAccont.Profile);
          await DisplayAlert("Success", "Password is changed", "ok");
        }
        else
          status = 0;
      }
      if (status <= 0)
        await DisplayAlert("Error", "Change password fail", "ok");
      await Navigation.PopAsync();
    }
    private async void OnCancelClicked(object sender, EventArgs e)
    {
      await Navigation.PopAsync();
    }
  }
}
