/*
 * Sets up the application. The constructor installs a crash logger, starts the controller
 * connection's thread, passes Firebase push tokens to that connection, turns tapped notification
 * commands into Shell navigation and finally shows AppShell. The static members hold the login
 * state (AccessToken, CurrentUser, login_expiry_): Login fills it, Logout clears it and
 * EnforceLogin checks it. GetBackendHTTPClient builds the HTTP clients the data stores use. Login
 * and IsMachinesConnectionValid call into connection_, so they work only after an App has been
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using FenroMex.Services;
using FenroMex.Views;
using Plugin.FirebasePushNotification;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FenroMex
{
    /// <summary>
    /// The saved data-server connection that the Machines page keeps in its preferences.
    /// </summary>
    public class ConnectionInfo
    {
        public string Address { get; set; }
        public int Port { get; set; }
    }

    [JsonSerializable(typeof(ConnectionInfo))]
    public partial class AppJsonContext : JsonSerializerContext
    {
    }

    public partial class App : Application
    {
        /// <summary>
        /// The signed-in user, read from the claims of the login token.
        /// </summary>
        public class User
        {
            public User(IEnumerable<Claim> claims)
            {
                // The claims are copied into a list once, so every property below searches the
                // same materialised list instead of enumerating the token's claims again.
                Claims = claims.ToList();
            }

            public List<Claim> Claims { get; }
            public string Role => Claim("role");
            public string Company => Claim("company");
            /// <summary>
            /// A missing branch_id claim gives 0; a value that is not a whole number in uint range,
            /// such as "-1" or "abc", makes uint.Parse throw.
            /// </summary>
            public uint BranchId => uint.Parse(Claim("branch_id") ?? "0");
            /// <summary>
            /// Only the exact lowercase string "true" counts; "True", "1" or a missing claim reads
            /// as false.
            /// </summary>
            public bool IsTechnician => Claim("technician") == "true";
            public bool IsSupport => Claim("support") == "true";
            public string UserIdentifierString => Claim("sub");

            /// <summary>
            /// With several claims of one type the first one wins; a missing claim gives null.
            /// </summary>
            string Claim(string type) => Claims.FirstOrDefault(x => x.Type == type)?.Value;
        }

        const string LoginKey = "login";

        /// <summary>
        /// One handler serves every client; GetBackendHTTPClient passes disposeHandler false, so
        /// disposing a client leaves the handler usable for the next one.
        /// </summary>
        static readonly HttpClientHandler http_handler_ = new HttpClientHandler();
        static DateTime login_expiry_;

        public static ControllerConnection connection_;
        public static INotificationManager notifications_;
        public static string AccessToken { get; private set; }
        public static User CurrentUser { get; private set; }
        public static uint? SupportingBranchId { get; set; }
        public static string SupportingBranchName { get; set; }
        /// <summary>
        /// Read from the settings once, when App's static members are initialised; afterwards it
        /// changes only through its setter.
        /// </summary>
        public static bool EnableTechnicianModeCache { get; set; } = SettingsPage.TechnicianModeIsEnabled();
        public static bool ShowNotificationsAsToasts { get; set; } = true;
        public static AppVersion LatestVersion { get; set; }
        /// <summary>
        /// First throws when the assembly has no BuildDate metadata, and because this runs in App's
        /// static initialisation, that failure appears as a TypeInitializationException on App's
        /// first use.
        /// </summary>
        public static readonly string BuildDate = typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "BuildDate").Value;

        public App()
        {
            // Each crash overwrites rcm_crash.txt in the personal folder with the exception's full
            // text, so only the last crash is kept.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "rcm_crash.txt"), e.ExceptionObject.ToString());

            InitializeComponent();

            connection_ = new ControllerConnection();
            connection_.StartThread();

            CrossFirebasePushNotification.Current.OnTokenRefresh += (sender, e) => connection_.SetPushNotificationToken(e.Token);
            // OnTokenRefresh reports only later changes, so a token the plugin already holds is
            // passed on here.
            if (!string.IsNullOrEmpty(CrossFirebasePushNotification.Current.Token))
            {
                connection_.SetPushNotificationToken(CrossFirebasePushNotification.Current.Token);
            }

            notifications_ = DependencyService.Get<INotificationManager>();
            notifications_.Initialize();
            notifications_.NotificationReceived += (sender, e) =>
            {
                // "plan N" opens that plan and "mower N" selects that mower on the Mow page.
                string[] command = (e.Command ?? "").Split(' ');
                // Example: "plan 12" splits into two words and navigates to
                // "//MowPage?load_plan=12", and "mower 3" navigates to "//MowPage?select_mower=3";
                // a null command, "plan" alone or three words fail the count and are ignored.
                if (command.Length == 2 && (command[0] == "plan" || command[0] == "mower"))
                {
                    string query = command[0] == "plan" ? "load_plan" : "select_mower";
                    Device.BeginInvokeOnMainThread(async () => await Shell.Current.GoToAsync($"//MowPage?{query}={command[1]}"));
                }
            };

            MainPage = new AppShell();
        }

        /// <summary>
        /// Each call returns a new client whose base address follows the test-server setting at
        /// that moment; the bearer header is added only when a token is given.
        /// </summary>
        public static HttpClient GetBackendHTTPClient(string accessToken = null, int timeoutSeconds = 15)
        {
            HttpClient client = new HttpClient(http_handler_, false);
            client.BaseAddress = new Uri(SettingsPage.UseTestServer() ? Constants.TestBackendAddress : Constants.BackendAddress);
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            if (accessToken != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }
            return client;
        }

        /// <summary>
        /// Signs in with a login token from the backend; false when it can't be read or has
        /// expired.
        /// </summary>
        public static async Task<bool> Login(string token)
        {
            JwtSecurityToken jwt;
            try
            {
                // ReadJwtToken only parses the token and checks no signature; text it can't parse
                // ends in false with nothing changed.
                jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
            }
            catch (Exception)
            {
                return false;
            }
            // ValidTo is in UTC; an expired token is refused before any state is touched.
            if (jwt.ValidTo <= DateTime.UtcNow)
            {
                return false;
            }

            // State is set first, then the token is saved so GetCachedLogin returns it on the next
            // start, and then the controller connection logs in with it.
            AccessToken = token;
            CurrentUser = new User(jwt.Claims);
            login_expiry_ = jwt.ValidTo;
            await SecureStorage.SetAsync(LoginKey, token);
            connection_.Login(token);

            // When the main page is not AppShell yet, the Support item is left as it is.
            if (Current?.MainPage is AppShell shell)
            {
                shell.FindByName<FlyoutItem>("SupportPage").IsVisible = CurrentUser.IsSupport;
            }
            return true;
        }

        public static Task<string> GetCachedLogin()
        {
            return SecureStorage.GetAsync(LoginKey);
        }

        public static async Task Logout(string reason)
        {
            // Clears everything tied to the signed-in user, including the branch chosen for
            // support, and marks MowersPage for a reset before the connection logs out.
            AccessToken = null;
            CurrentUser = null;
            SupportingBranchId = null;
            SupportingBranchName = null;
            MowersPage.NeedsReset = true;
            SecureStorage.Remove(LoginKey);
            connection_.Logout();

            // The reason is escaped for the query string, so "Session ended" becomes
            // logout_message=Session%20ended.
            await Device.InvokeOnMainThreadAsync(() => Shell.Current.GoToAsync("//Login?logout_message=" + Uri.EscapeDataString(reason)));
        }

        /// <summary>
        /// Goes to the login page unless someone is signed in and the login is still good.
        /// </summary>
        public static async Task EnforceLogin()
        {
            // An expired token counts as signed out even while CurrentUser is still set.
            if (CurrentUser == null || login_expiry_ <= DateTime.UtcNow)
            {
                // Called from OnAppearing: Shell finishes showing the page first, else it marks the page
                // appeared again after leaving it, and its OnAppearing never runs on the next visit.
                await Task.Yield();
                await Shell.Current.GoToAsync("//Login");
            }
        }

        public static bool ShowTechnicianOptions()
        {
            return CurrentUser != null && CurrentUser.IsTechnician && SettingsPage.TechnicianModeIsEnabled();
        }

        public static bool IsMachinesConnectionSpecified()
        {
            return !string.IsNullOrEmpty(Constants.DataServerAddress);
        }

        public static bool IsMachinesConnectionValid()
        {
            return IsMachinesConnectionSpecified() && connection_.Connected();
        }

        public static ConnectionInfo GetMachinesConnectionInfo()
        {
            // The address is the same for both servers; only the port follows the test-server
            // setting.
            return new ConnectionInfo
            {
                Address = Constants.DataServerAddress,
                Port = SettingsPage.UseTestServer() ? Constants.TestDataServerPort : Constants.DataServerPort
            };
        }
    }
}
