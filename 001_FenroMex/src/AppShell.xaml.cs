/*
 * Shell that sets up app navigation, registering a pushable page route and handling the logout
 * menu item by handing off to the app's shared logout routine.
 */
using System.Text.Json;
using FenroMex.Services;
using FenroMex.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net.Http;
using System.Security.Cryptography;
using Plugin.FirebasePushNotification;

namespace FenroMex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
            // Registered so that Shell navigation by the string "MowConnectPage" resolves to this
            // page type.
            Routing.RegisterRoute("MowConnectPage", typeof(Views.MowConnectPage));
        }

        /// <summary>
        /// As an async void event handler, any exception from the awaited logout escapes to the UI
        /// synchronization context rather than to the caller.
        /// </summary>
        async void OnMenuItemLogout_Clicked(object sender, System.EventArgs e)
        {
            await App.Logout("Logged out.");
        }
    }
}
