/*
 * Help screen that makes the support image open the phone dialer when tapped, and awaits the app's
 * login check whenever the page appears.
 */
using System;
using Xamarin.Forms;

namespace FenroMex.Views
{
    public partial class HelpPage : ContentPage
    {
        public HelpPage()
        {
            InitializeComponent();

            CustomerSupportImage.GestureRecognizers.Add(
                new TapGestureRecognizer()
                {
                    Command = new Command(async () =>
                    {
                        try
                        {
                            // Opening a tel: URI hands the number to the platform dialer; any
                            // exception is discarded, so a failed launch shows nothing.
                            await Xamarin.Essentials.Launcher.OpenAsync("tel:2035550100");
                        }
                        catch (Exception)
                        {
                        }
                    })
                });
        }

        protected override async void OnAppearing()
        {
            await App.EnforceLogin();
            base.OnAppearing();
        }
    }
}
