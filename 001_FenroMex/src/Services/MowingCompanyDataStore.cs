using FenroMex.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;

namespace FenroMex.Services
{
    /// <summary>
    /// Keeps the company list in a static cache that every instance shares.
    /// </summary>
    public class MowingCompanyDataStore
    {
        private static MowingCompanyDataStore instance_ = null;
        private static List<Company> company_cache_ = null;
        public MowingCompanyDataStore()
        {
        }

        ~MowingCompanyDataStore()
        {
        }

        /*****************************************************************************************
        * FUNCTION    :    Instance
        * DESCRIPTION :    This function returns an instance of the MowingCompanyDatastore class
        * PARAMETERS  :    
        * RETURNS     :    MowingCompany Datastore istance if already created or a newly created one.
        *****************************************************************************************/
        public static MowingCompanyDataStore Instance()
        {
            if (instance_ == null)
            {
                instance_ = new MowingCompanyDataStore();
            }

            return instance_;
        }

        /*****************************************************************************************
         * FUNCTION    :    GetItemsAsync
         * DESCRIPTION :    This function gets items from the database
         * PARAMETERS  :    force_refresh (bool) whether to force a refresh, default false
         * RETURNS     :    list of mowing companies
         *****************************************************************************************/
        public async Task<IEnumerable<Company>> GetItemsAsync(bool force_refresh = false)
        {
            // The cache is reused unless a refresh is forced. A failed refresh leaves the earlier
            // cache as it was.
            if (!force_refresh && company_cache_ != null)
            {
                return company_cache_;
            }
            // Gives the request a ten-second timeout.
            HttpClient client = App.GetBackendHTTPClient(App.AccessToken, 10);
            string request = "api/Company/list";
            try
            {
                HttpResponseMessage response = await client.GetAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();
                    // Only a successful reply replaces the cache.
                    return company_cache_ = JsonSerializer.Deserialize<List<Company>>(content);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Signs the user out, then falls through and returns null.
                    await App.Logout("Unauthorized.");
                }
            }
            catch (Exception)
            {
            }
            // Reached on any error status or exception. Callers get null, not an empty list.
            return null;
        }
    }
}
