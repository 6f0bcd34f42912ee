/*
 * Shows a popup that changes the user's password. It accepts the password only when both fields
 * match and it has at least six characters. It saves the password through the data store, the app
 * properties and App.Password, broadcasts it, then closes itself.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CambioPwdPage : PopupPage
    {
        public CambioPwdPage()
        {
            InitializeComponent();           
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true swallows the hardware back button, so the popup closes only through
            // Cambia or Annulla.
            return true;
        }

        // Cambio Password
        async void Handle_Cambia(object sender, System.EventArgs e)
        {
            // Null checks run first, so Length and Equals never see null; empty or mismatched
            // entries reach the else branch.
            if (Password.Text != null && Password2.Text != null && Password.Text.Length > 0 && Password.Text.Equals(Password2.Text))
            {
                if (Password.Text.Length < 6)
                {
                    await this.DisplayAlert("Attenzione", "E' richiesta una password di almeno 6 caratteri", "Ok");
                    return;
                }
                else
                {
                    // Aggiorna Password
                    App.realmDataStore.CambiaPassword(App.Oratore, Password.Text);
                    App.Current.Properties["PASSWORD"] = Password.Text;
                    App.Password = Password.Text;
                    // SavePropertiesAsync writes the updated Properties dictionary to storage, so
                    // the new password survives an app restart.
                    await Application.Current.SavePropertiesAsync();
                    await this.DisplayAlert("Cambio Password", "Password aggiornata con successo", "Ok");
                    // Subscribers to the "Password" message receive the new text as the sender.
                    MessagingCenter.Send(Password.Text, "Password");
                    try
                    {
                        await PopupNavigation.Instance.PopAsync(true);
                    }
                    catch (System.IndexOutOfRangeException ex)
                    { }
                }
            }
            else
            {
                await this.DisplayAlert("Cambio Password", "Password non corrette", "Ok");

            }
        }

        // Annulla
        async void Handle_Annulla(object sender, System.EventArgs e)
        {
            try
            {
                await PopupNavigation.Instance.PopAsync(true);
            }
            catch (System.IndexOutOfRangeException ex)
            { }
        }


    }
}
