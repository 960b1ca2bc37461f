/*
 * Runs the home screen. Each time the page appears it waits for the login check, then starts a
 * background check for a newer app version and fills the welcome, company and branch labels from
 * the current user. It also uploads a crash file left by an earlier launch. Static flags are
 * shared by every HomePage instance. They keep the crash upload to one attempt per process and
 * repeat the update check until version data arrives. Background tasks change views only through
 * main-thread dispatch.
 */
using FenroMex.Services;
using FenroMex.ViewModels;
using System;
using System.Linq;
using Xamarin.Forms;

namespace FenroMex.Views
{
    public partial class HomePage : ContentPage
    {
        /// <summary>
        /// Static, so it is shared across instances. It is true while a check is running or after
        /// one got data.
        /// </summary>
        private static bool checked_for_updates_ = false;

        public HomePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Static guard, so the crash file is read and sent at most once per process, even if that
        /// upload fails.
        /// </summary>
        private static bool logged_crash = false;
        protected override async void OnAppearing()
        {
            // Awaited first, so the update check, the labels and the crash report wait until the
            // login check returns.
            await App.EnforceLogin();
            if (!checked_for_updates_)
            {
                // Set before the check starts, so later appearances skip it. The background task
                // clears the flag again when no version data came back, and the next appearance
                // then retries.
                checked_for_updates_ = true;
                // Fire-and-forget, so appearing does not wait on the network. Exceptions in this
                // task are not observed here.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    // Stored on App, so Changelog_Button_Clicked can show its Changelog later.
                    App.LatestVersion = await UpdateDataStore.Instance().GetItemsAsync(false);
                    if (App.LatestVersion != null)
                    {
                        // Check for app updates
                        if(App.LatestVersion.Latest > Constants.Version)
                        {
                            // The task runs off the UI thread, so the bar is shown through the
                            // main thread.
                            Device.BeginInvokeOnMainThread(() => UpdateBar.IsVisible = true);
                        }
                    }
                    else
                    {
                        // Keep trying until we can get latest version data
                        checked_for_updates_ = false;
                    }
                });
            }

            // Set on each appearance so the flyout menu is available from this page.
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;

            base.OnAppearing();

            // The result is ignored. False only means that filling the labels threw.
            _ = await DisplayUserData();

            // Check for crash report
            var backingFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "rcm_crash.txt");

            if (System.IO.File.Exists(backingFile) && !logged_crash)
            {
                // Set before the upload, so a failed attempt is not retried until the process
                // restarts.
                logged_crash = true;
                var crash = System.IO.File.ReadAllText(backingFile);
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    var client = App.GetBackendHTTPClient(App.AccessToken, 10);
                    try
                    {
                        var content = new System.Net.Http.StringContent(crash, System.Text.Encoding.Default, "application/json");
                        var response = await client.PostAsync("api/crash/report/app", content);
                        if (response != null && response.IsSuccessStatusCode)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                // Deleted only after the server accepts the report. A failed or
                                // thrown upload leaves the file for a later launch.
                                System.IO.File.Delete(backingFile);
                                await (Application.Current.MainPage as AppShell).CurrentPage.DisplayAlert("Sorry", "We crashed on a previous launch. This has been reported to support.", "Ok");
                            });
                        }
                    }
                    catch (Exception) { }
                });
            }
        }

        /// <summary>
        /// Returns true when no user is signed in or the label update was queued. It returns false
        /// if the queuing or the indicator change threw. Code inside the queued lambda runs later,
        /// outside this try.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> DisplayUserData()
        {
            if (FenroMex.App.CurrentUser != null)
            {
                try
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // For example, a "first" claim of Ana and the role Admin give "Welcome Ana
                        // (Admin)".
                        welcome.Text = "Welcome " + FenroMex.App.CurrentUser.Claims.FirstOrDefault(x => x.Type.Equals("first")).Value + " (" + FenroMex.App.CurrentUser.Role + ")";
                        companyName.Text = "Company: " + FenroMex.App.CurrentUser.Company;
                        // The supporting branch line is added only when a supporting branch id is
                        // set.
                        if (FenroMex.App.SupportingBranchId != null)
                        {
                            companyName.Text += "\nSupporting: " + FenroMex.App.SupportingBranchName;
                        }
                        // With no branch claim, branchName keeps its current text.
                        System.Security.Claims.Claim branch = FenroMex.App.CurrentUser.Claims.FirstOrDefault(x => x.Type.Equals("branch"));
                        if (branch != null)
                        {
                            branchName.Text = "Branch: " + branch.Value;
                        }
                    });
                    AboutActivityIndicator.IsRunning = false;
                    AboutActivityIndicator.IsVisible = false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }

        private async void MowPageButton_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("//MowPage");
        }

        private async void About_Clicked(object sender, EventArgs e)
        {
            await Application.Current.MainPage.Navigation.PushAsync(new AboutPage());
        }

        private async void Download_Button_Clicked(object sender, EventArgs e)
        {
            await Xamarin.Essentials.Browser.OpenAsync("https://www.downloads.example/Download.aspx?File=rcm_app.apk");
        }

        private async void Changelog_Button_Clicked(object sender, EventArgs e)
        {
            // Shows the changelog from the version data that the background check in OnAppearing
            // stored.
            await DisplayAlert("Update Changelog", App.LatestVersion.Changelog, "Close");
        }
    }
}
