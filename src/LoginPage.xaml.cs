/*
 * Logs a user in or registers and then logs in a new user, using the AccountDB bound to the page.
 * The account's Profile picks which server request is sent. A successful login stores the reply as
 * the session ID and replaces the saved account row with ID 0. The page then returns to the
 * previous one, whether or not the login worked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CurtainController
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            InitializeComponent();
        }
        private async void OnLoginClicked(object sender, EventArgs e)
        {
            // The caller must set an AccountDB as BindingContext, or this cast throws.
            AccountDB myAccount = (AccountDB)BindingContext;
            ServerConnect conn = new ServerConnect();
            int ret = 0;

            // Only the first six characters are compared, so any Profile starting with "Log In"
            // takes the login path. Anything else is treated as a request to create a new user.
            if (string.Compare(myAccount.Profile, 0, "Log In", 0, 6) == 0)//the old account
            {
                //login
                ret = await conn.SendReq("login.php?n=" + Uri.EscapeDataString(myAccount.Name ?? "") + "&p=" + Uri.EscapeDataString(myAccount.Password ?? ""), 15);

                if (ret > 0)//has response
                {
                    // Only three characters are compared, so any reply starting with "NAC" counts
                    // as a rejection. Setting ret to 0 sends it down the same failure path as
                    // getting no response.
                    if (string.Compare(conn.RxData, 0, "NACK", 0, 3) == 0)
                    {
                        ret = 0;
                    }
                    else
                    {
                        // Any other reply text is taken as the session ID and kept in the shared
                        // App.netvar.
                        App.netvar.SessionID = conn.RxData;
                    }
                }

                if (ret <= 0)
                {
                    await DisplayAlert("Error", "Log in fail", "ok");
                }
            }
            else//create new account
            {
                //create user
                ret = await conn.SendReq("manageUser.php?op=i&n=" + Uri.EscapeDataString(myAccount.Name ?? "") + "&p=" + Uri.EscapeDataString(myAccount.Password ?? ""), 15);

                if (ret > 0)
                {
                    // This checks for the "ACK" prefix, so a "NACK" reply falls into the
                    // create-user failure branch.
                    if (string.Compare(conn.RxData, 0, "ACK", 0, 3) == 0)
                    {
                        //login
                        await DisplayAlert("Success", "Welcome " + myAccount.Name
                            + "\nWe'll automatic login with your new account", "ok");

                        // The bound account keeps this "Log In" profile if the follow-up login
                        // below fails. On success it is cleared before saving.
                        myAccount.Profile = "Log In";

                        // The follow-up login uses a fresh connection and the same reply checks as
                        // the login branch.
                        ServerConnect conn1 = new ServerConnect();
                        ret = await conn1.SendReq("login.php?n=" + Uri.EscapeDataString(myAccount.Name ?? "") + "&p=" + Uri.EscapeDataString(myAccount.Password ?? ""), 15);
                        if (ret > 0)
                        {
                            if (string.Compare(conn1.RxData, 0, "NACK", 0, 3) == 0)
                            {
                                ret = 0;
                            }
                            else
                            {
                                App.netvar.SessionID = conn1.RxData;
                            }
                        }
                        if (ret <= 0)
                            await DisplayAlert("Error", "Log in fail", "ok");
                        conn1 = null;
                    }
                    else
                    {
                        ret = 0;
                        if (string.Compare(myAccount.Profile, 0, "Log In", 0, 6) == 0)
                        {
                            await DisplayAlert("Error", "Log in fail", "ok");
                        }
                        else
                        {
                            await DisplayAlert("Error", "Create user fail, please try to change user name.", "ok");
                        }
                    }
                }
                else
                {
                    await DisplayAlert("Error", "Can't connect to server, please check your internet connection.", "ok");
                }
            }

            // ret is positive only when a login reply was accepted, in either branch. A new user
            // whose follow-up login fails is not saved.
            if (ret > 0)
            {
                //delete old account from database
                List<AccountDB> log_profile = await HelperDatabase.database.QueryAsync<AccountDB>
                    ("DELETE FROM [AccountDB] WHERE ID = '0'");

                // The saved account always sits at ID 0. The old row was deleted above and this
                // one is inserted in its place, with Profile cleared and Status false.
                myAccount.ID = 0;
                myAccount.Profile = "";
                myAccount.Status = false;
                await HelperDatabase.database.InsertAsync(myAccount);
            }
            //go back to profile page
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Cancel leaves the bound account and the database untouched.
        /// </summary>
        private async void OnCancelClicked(object sender, EventArgs e)
        {
            //go back to profile page
            await Navigation.PopAsync();
        }
    }
}
