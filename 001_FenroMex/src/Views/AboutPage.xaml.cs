/*
 * Shows app information once a user is logged in: each time the page appears it enforces login,
 * turns on the flyout menu, then fills labels with the user's first-name claim and role, app
 * version, build date and latest known version.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FenroMex.ViewModels;

namespace FenroMex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }
 
        /// <summary>
        /// Login is awaited before the base call and the label update, so the labels are only
        /// filled after it completes.
        /// </summary>
        protected override async void OnAppearing()
        {
            await App.EnforceLogin();
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;
            base.OnAppearing();
            await DisplayAppData();
        }

        async System.Threading.Tasks.Task<bool> DisplayAppData()
        {
            // With no current user the labels stay unchanged and the method still returns true.
            if (App.CurrentUser != null)
            {
                try
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        user.Text = "User: " + App.CurrentUser.Claims.FirstOrDefault(x => x.Type.Equals("first")).Value + " (" + App.CurrentUser.Role + ")";
                        // The "0.000" format pads to three decimals, so a version of 1.2 shows as
                        // "1.200".
                        version.Text = "Version: " + Constants.Version.ToString("0.000");
                        date.Text = "Build Date: " + App.BuildDate;
                        newest.Text = "Latest Version: " + (App.LatestVersion != null ? App.LatestVersion.Latest.ToString("0.000") : "?");                                                                        
                    });
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        async void Return_Clicked(object sender, System.EventArgs e)
        {
            // The leading "//" makes this an absolute Shell route to HomePage.
            await Shell.Current.GoToAsync("//HomePage");
        }

        private void Crash_Click(object sender, EventArgs e)
        {
            // Nothing catches this inside the handler, so it leaves the click event as an
            // unhandled exception.
            throw new Exception("Test Crash");
        }
    }
}
