/*
 * Drives a phone-and-PIN sign-in screen. Each time the page appears it tries a cached login and
 * goes to the home page if that login still works; otherwise the user enters a phone number,
 * requests a PIN, then submits it. Both requests go to the backend HTTP client with the
 * digits-only phone number in the URI path, and a successful PIN reply is a JSON string handed to
 * App.Login. The last accepted phone number is kept in secure storage and filled back in by the
 * constructor, while five quick logo taps switch the test-server preference on and the go-back tap
 * switches it off.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;
using FenroMex.Models;
using FenroMex.Services;
using Plugin.FirebasePushNotification;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace FenroMex.Views
{
    [QueryProperty("logout_message", "logout_message")]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Holds the message delivered through the "logout_message" query parameter until
        /// OnAppearing shows it once and clears it.
        /// </summary>
        private string logout_message_ = null;
        public string logout_message
        {
            set
            {
                logout_message_ = value;
            }
        }

        /// <summary>
        /// Time of the previous logo tap; null means no tap sequence is in progress.
        /// </summary>
        DateTime? LastTap;
        byte NumberOfTaps;

        /// <summary>
        /// Five taps, each under 800 ms after the one before, turn test mode on.
        /// </summary>
        const int NumberOfTapsRequired = 5;
        const int ToleranceInMs = 800;


        public LoginPage()
        {
            InitializeComponent();

            this.BindingContext = new ViewModels.LoginViewModel();

            // Blocks until secure storage answers so the field is filled before the page shows;
            // the result is null when no number has been saved yet.
            Task<string> getPhoneTask = SecureStorage.GetAsync("last_phone_number");
            getPhoneTask.Wait();
            string phoneNumber = getPhoneTask.Result;

            if (phoneNumber != null)
            {
                PhoneNumber.Text = phoneNumber;
            }
        }

        protected override async void OnAppearing()
        {
            // The flyout stays disabled while this page is shown, and OnDisappearing turns it back
            // on.
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Disabled;

            LoginActivityIndicator.IsRunning = true;
            // The label is refreshed from the stored preference every time the page appears.
            TestServerLabel.IsVisible = SettingsPage.UseTestServer();

            if(logout_message_ != null)
            {
                await DisplayAlert("Logged Out", logout_message_, "Dismiss");
                logout_message_ = null;
            }

            try
            {
                // A null cached login skips automatic sign-in and leaves the form for the user.
                string login = await App.GetCachedLogin();
                
                if(login != null)
                {
                    bool loginSuccess = await App.Login(login);
                    if(loginSuccess)
                    {
                        await Shell.Current.GoToAsync("//HomePage");
                    }
                    else
                    {
                        await DisplayAlert("Logged Out", "Login expired. Please log in again.", "Dismiss");
                    }
                }
            }
            catch(Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "Dismiss");
            }

            // The indicator stops after every path, including after an exception alert.
            LoginActivityIndicator.IsRunning = false;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            Shell.Current.FlyoutBehavior = FlyoutBehavior.Flyout;
            LoginActivityIndicator.IsRunning = false;
            base.OnDisappearing();
        }

        private async void ButtonSendCode_Clicked(object sender, EventArgs e)
        {
            string phoneNumber = RemoveNonNumeric(PhoneNumber.Text);

            // The path is start/<digits>/<key>, so "(555) 123-4567" gives start/5551234567/
            // followed by the key.
            string uri = "api/Login/start/" + phoneNumber + "/" + Constants.LoginSecretKey;
            try
            {
                HttpClient httpClient = App.GetBackendHTTPClient(timeoutSeconds:10);

                HttpResponseMessage response = await httpClient.GetAsync(uri);

                if (response.IsSuccessStatusCode)
                {
                    // Success reveals the PIN entry and the sign-in button; the reply body is read
                    // but not used.
                    ButtonSignIn.IsVisible = true;
                    PinNumber.IsVisible = true;
                    ButtonSendCode.Text = "Resend PIN";
                    string result = await response.Content.ReadAsStringAsync();
                }
                else if (response.StatusCode == (System.Net.HttpStatusCode)429)
                {
                    // HTTP 429 gets its own message, and any other failure status shows its code
                    // and reason phrase.
                    await DisplayAlert("Error", "Too many pin requests. Please wait before trying again.", "Dismiss");
                }
                else
                {
                    await DisplayAlert("Error", ((int)response.StatusCode).ToString() + ": " + response.ReasonPhrase, "Dismiss");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("An error has occurred", ex.Message, "Dismiss");
            }
        }

        private async void ButtonSignIn_Clicked(object sender, EventArgs e)
        {
            string phoneNumber = RemoveNonNumeric(PhoneNumber.Text);
            string pinNumber = PinNumber.Text;

            string uri = "api/Login/finish/" + phoneNumber + "/" + pinNumber;

            // An empty or missing PIN returns silently, without sending the request.
            if(pinNumber == null || pinNumber.Length == 0)
            {
                return;
            }

            try
            {
                HttpClient httpClient = App.GetBackendHTTPClient(timeoutSeconds: 10);

                HttpResponseMessage response = await httpClient.GetAsync(uri);

                if (response.IsSuccessStatusCode)
                {
                    string pinResult = await response.Content.ReadAsStringAsync();

                    // The body is a JSON string literal, so deserializing strips the quotes and
                    // escapes; for example "\"abc\"" becomes abc.
                    string login = JsonSerializer.Deserialize<string>(pinResult);

                    if (!await App.Login(login))
                    {
                        await DisplayAlert("Error", "Login failed.", "Dismiss");
                        return;
                    }

                    // The raw text is stored rather than the digits-only form, so the field
                    // refills exactly as typed; it is saved only after App.Login succeeds.
                    await SecureStorage.SetAsync("last_phone_number", PhoneNumber.Text);
                    PinNumber.Text = "";
                    await Shell.Current.GoToAsync("//HomePage");
                }
                else if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await DisplayAlert("Error", "Incorrect pin or phone number.", "Dismiss");
                }
                else
                {
                    await DisplayAlert("Error", ((int)response.StatusCode).ToString() + ": " + response.ReasonPhrase, "Dismiss");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("An error has occurred", ex.Message, "Dismiss");
            }
        }

        /// <summary>
        /// Returns an empty string for null or empty input; otherwise it drops every character
        /// outside 0-9, so "+1 (555) 010" yields "1555010".
        /// </summary>
        public static string RemoveNonNumeric(string text)
        {
            string newText = "";
            if (string.IsNullOrEmpty(text))
            {
                return newText;
            }

            newText = System.Text.RegularExpressions.Regex.Replace(text, "[^0-9]", "");
            return newText;
        }

        private void PinNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            ButtonSignIn.IsEnabled = PinNumber.Text.Length > 0;
        }

        private void GoBack_Tapped(object sender, EventArgs e)
        {
            Preferences.Set(SettingsPage.Keys.useTestServer, false);
            TestServerLabel.IsVisible = false;
        }

        private void Logo_Multitapped(object sender, EventArgs e)
        {
            // Detect multitap for activation of test server mode
            if (!LastTap.HasValue || (DateTime.Now - (DateTime)LastTap).TotalMilliseconds < ToleranceInMs)
            {
                // Counts the taps before this one. The first tap moves the count from 0 to 1, and
                // three quick taps bring it to 4, so the fifth tap enables the test server and
                // resets the sequence.
                if (NumberOfTaps == NumberOfTapsRequired - 1)
                {
                    Preferences.Set(SettingsPage.Keys.useTestServer, true);
                    TestServerLabel.IsVisible = true;

                    // Reset multitap counter
                    NumberOfTaps = 0;
                    LastTap = null;

                    return;
                }

                NumberOfTaps++;
            }
            else
            {
                // A tap that comes too slowly starts a new sequence and counts itself as the first
                // tap.
                NumberOfTaps = 1;
            }

            // Every tap that doesn't complete the sequence records its time for the next interval
            // check.
            LastTap = DateTime.Now;
        }
    }
}
