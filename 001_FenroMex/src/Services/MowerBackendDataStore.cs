/*
 * Fetches the list of mowers from the backend over HTTP and keeps the latest result in Mowers,
 * with one lazily created shared instance handed out by Instance. GetItemsAsync builds the request
 * path from the supporting branch, waits at most Timeout seconds, and logs out on an unauthorized
 * reply. The other data store members return fixed results without contacting the backend.
 */
using FenroMex.Models;
using FenroMex.Views;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;

namespace FenroMex.Services
{
    public class MowerBackendDataStore : IDataStore<Mower>
    {
        /// <summary>
        /// Seconds, passed to the HTTP client and also turned into milliseconds for the wait below
        /// (15 × 1000 = 15000 ms).
        /// </summary>
        private const int Timeout = 15;

        private static MowerBackendDataStore instance_ = null;

        public List<Mower> Mowers { get; private set; }

        public Mower DataMower { get; private set; }
        public MowerBackendDataStore()
        {
        }

        ~MowerBackendDataStore()
        {
        }

        /*****************************************************************************************
       * FUNCTION    :    Instance
       * DESCRIPTION :    THis function returns an instance of the MowerBackendDatastore class
       * PARAMETERS  :    
       * RETURNS     :    Mower Datastore istance if already created or a newly created one.
       *****************************************************************************************/
        public static MowerBackendDataStore Instance()
        {
            if (instance_ == null)
            {
                instance_ = new MowerBackendDataStore();
            }

            return instance_;
        }

        /*****************************************************************************************
         * FUNCTION    :    GetItemsAsync
         * DESCRIPTION :    This function gets items from the database
         * PARAMETERS  :    forceRefresh (bool) whether to force a refresh, default false
         * RETURNS     :    list of Mowers
         *****************************************************************************************/
        public async Task<IEnumerable<Mower>> GetItemsAsync(bool forceRefresh = false)
        {
            // Reset first, so a failed or unauthorized request returns an empty list rather than
            // the previous results.
            Mowers = new List<Mower>();

            HttpClient client = App.GetBackendHTTPClient(App.AccessToken, Timeout);

            string request = "api/mowers/list";
            // With a supporting branch id of 7 the path becomes "api/mowers/list/7"; without one,
            // all mowers are listed.
            if (App.SupportingBranchId.HasValue)
            {
                request = $"{request}/{App.SupportingBranchId.Value}";
            }
            try
            {
                HttpResponseMessage response = await Task.Run(() =>
                {
                    var asyncTask = client.GetAsync(request);
                    // If the request has not finished within 15000 ms the lambda yields null
                    // instead of a response.
                    if (asyncTask.Wait(Timeout * 1000))
                    {
                        return asyncTask.Result;
                    }
                    return null;
                });

                // A timed-out request returns null, while other failures return the empty list, so
                // callers must handle both.
                if (response is null)
                {
                    return null;
                }
                else if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    // If deserialization throws, the catch below leaves Mowers as the empty list.
                    Mowers = JsonSerializer.Deserialize<List<Mower>>(content);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await App.Logout("Unauthorized.");
                }
            }
            catch (Exception)
            {
            }

            return Mowers;
        }

        /// <summary>
        /// Always reports false; adding is not sent to the backend.
        /// </summary>
        public Task<bool> AddItemAsync(Mower item)
        {
            return Task.FromResult(false);
        }

        public Task<Mower> GetItemAsync(string id)
        {
            return Task.FromResult((Mower)null);
        }

        public Task<bool> UpdateItemAsync(Mower item)
        {
            return Task.FromResult(false);
        }

        public Task<bool> DeleteItemAsync(string id)
        {
            return Task.FromResult(false);
        }
    }
}
