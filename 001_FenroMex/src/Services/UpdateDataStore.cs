using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenroMex.Services
{
    /// <summary>
    /// The newest version of the app, as the backend announces it.
    /// </summary>
    public class AppVersion
    {
        public double Latest { get; set; }
        public string Changelog { get; set; }
    }

    /// <summary>
    /// Reads the newest app version from the backend.
    /// </summary>
    public class UpdateDataStore
    {
        private static UpdateDataStore instance_ = null;

        public static UpdateDataStore Instance()
        {
            if (instance_ == null)
            {
                instance_ = new UpdateDataStore();
            }

            return instance_;
        }

        /// <summary>
        /// Null when the backend can't be reached.
        /// </summary>
        public async Task<AppVersion> GetItemsAsync(bool forceRefresh = false)
        {
            try
            {
                HttpResponseMessage response = await App.GetBackendHTTPClient(App.AccessToken, 10).GetAsync("api/App/latest_version");
                if (response.IsSuccessStatusCode)
                {
                    return JsonSerializer.Deserialize<AppVersion>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
