/*
 * Talks to the backend's api/MowingPlan endpoints through one shared instance. Every call goes
 * through Send, which builds a client with the current access token and a 15-second timeout.
 * GetList and GetCompanyMowingPlan deserialize replies with options_, and Post reduces a reply to
 * success or failure. A network error, a timeout or an error status turns into null, false or an
 * empty list rather than an exception, and a 401 also signs the user out. AddItemAsync,
 * UpdateItemAsync and GetItemAsync send nothing.
 */
using FenroMex.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace FenroMex.Services
{
    /// <summary>
    /// Reads and changes the company's mowing plans on the backend over HTTP.
    /// </summary>
    public class MowingPlanBackendDataStore : IDataStore<MowingPlan>
    {
        /// <summary>
        /// In seconds; passed to GetBackendHTTPClient.
        /// </summary>
        private const int Timeout = 15;

        // MowingPlan keeps its outline, sections and properties in public fields.
        private static readonly JsonSerializerOptions options_ = new JsonSerializerOptions { IncludeFields = true };

        private static MowingPlanBackendDataStore instance_ = null;

        /// <summary>
        /// The instance is created on the first call, and every later call returns that same
        /// object.
        /// </summary>
        public static MowingPlanBackendDataStore Instance()
        {
            if (instance_ == null)
            {
                instance_ = new MowingPlanBackendDataStore();
            }

            return instance_;
        }

        /*****************************************************************************************
         * FUNCTION    :    Send
         * DESCRIPTION :    Sends one request; a 401 signs the user out
         * RETURNS     :    the reply, or null when it failed
         *****************************************************************************************/
        private async Task<HttpResponseMessage> Send(HttpMethod method, string request, HttpContent content = null)
        {
            // The token is read for each request, so a new login takes effect at once; with no
            // login the request goes out without an Authorization header.
            HttpClient client = App.GetBackendHTTPClient(App.AccessToken, Timeout);
            try
            {
                HttpResponseMessage response = await client.SendAsync(new HttpRequestMessage(method, request) { Content = content });
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Logout runs before the caller sees the null, so navigation to the login page
                    // has already been requested.
                    await App.Logout("Unauthorized.");
                }
                return response.IsSuccessStatusCode ? response : null;
            }
            catch (Exception)
            {
                // Timeouts and connection failures end here and look the same to callers as an
                // error status.
                return null;
            }
        }

        private async Task<List<MowingPlan>> GetList(string request)
        {
            HttpResponseMessage response = await Send(HttpMethod.Get, request);
            if (response == null)
            {
                return null;
            }
            return JsonSerializer.Deserialize<List<MowingPlan>>(await response.Content.ReadAsStringAsync(), options_);
        }

        private async Task<bool> Post(string request, HttpContent content = null)
        {
            return await Send(HttpMethod.Post, request, content) != null;
        }

        private static HttpContent Json(string value)
        {
            // The string is encoded as JSON, so RenameMowingPlan(5, "North") posts the body
            // "North" with its quotes.
            return new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
        }

        public Task<IEnumerable<MowingPlan>> GetItemsAsync(bool forceRefresh = false)
        {
            // A failed request yields a null sequence, not an empty one.
            return GetList("api/MowingPlan/list").ContinueWith(t => (IEnumerable<MowingPlan>)t.Result);
        }

        public Task<IEnumerable<MowingPlan>> GetArchivedItemsAsync(bool forceRefresh = false)
        {
            return GetList("api/MowingPlan/list_archived").ContinueWith(t => (IEnumerable<MowingPlan>)t.Result);
        }

        /// <summary>
        /// The plan with its outline and sections, alone in a list; an empty list when it can't be
        /// had (the callers tell the user so).
        /// </summary>
        public async Task<List<MowingPlan>> GetCompanyMowingPlan(int id)
        {
            HttpResponseMessage response = await Send(HttpMethod.Get, $"api/MowingPlan/get/{id}");
            if (response == null)
            {
                return new List<MowingPlan>();
            }
            return new List<MowingPlan> { JsonSerializer.Deserialize<MowingPlan>(await response.Content.ReadAsStringAsync(), options_) };
        }

        /// <summary>
        /// Archives the plan; RestoreItemAsync brings it back.
        /// </summary>
        public Task<bool> DeleteItemAsync(string id)
        {
            return Post($"api/MowingPlan/archive/{id}");
        }

        public Task<bool> RestoreItemAsync(string id)
        {
            return Post($"api/MowingPlan/restore/{id}");
        }

        public Task<bool> UpdateMowingPlanProperties(int id, string properties)
        {
            return Post($"api/MowingPlan/properties/{id}", Json(properties));
        }

        public Task<bool> RenameMowingPlan(int id, string name)
        {
            return Post($"api/MowingPlan/rename/{id}", Json(name));
        }

        public Task<bool> UpdateKeepouts(int id, byte[] exclusion_points)
        {
            // A null array is posted as an empty body.
            return Post($"api/MowingPlan/keepouts/{id}", new ByteArrayContent(exclusion_points ?? new byte[0]));
        }

        public Task<bool> UpdatePerimeter(int id, byte[] points)
        {
            return Post($"api/MowingPlan/outline/{id}", new ByteArrayContent(points));
        }

        public Task<bool> AddItemAsync(MowingPlan item)
        {
            // Nothing is sent: these three members always report failure or no item.
            return Task.FromResult(false);
        }

        public Task<bool> UpdateItemAsync(MowingPlan item)
        {
            return Task.FromResult(false);
        }

        public Task<MowingPlan> GetItemAsync(string id)
        {
            return Task.FromResult((MowingPlan)null);
        }
    }
}
