/*
 * Lets the user choose a branch to support, either from a list of company branches or from a list
 * of all mowers, and stores the choice in shared App state (SupportingBranchId,
 * SupportingBranchName and the connection's branch_to_join_). Two refresh views share one load
 * method, which fills whichever list is visible; OnSwap toggles between them. Mower rows get their
 * branch label by matching against the already loaded Companies, so mowers loaded before companies
 * show "Unknown". Every selection or reset recolours both lists through UpdateColors and sets
 * MowersPage.NeedsReset.
 */
using FenroMex.Models;
using FenroMex.Services;
using FenroMex.ViewModels;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FenroMex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SupportPage : ContentPage
    {
        SupportViewModel view_model_;
        MowingCompanyDataStore data_store_;
        bool appeared_ = false;
        /// <summary>
        /// Static, so the fetched mower list is shared by every SupportPage instance; it is written
        /// only after a successful response.
        /// </summary>
        static List<AllMowerResult> mower_cache_ = null;

        public SupportPage()
        {
            InitializeComponent();

            data_store_ = MowingCompanyDataStore.Instance();

            BindingContext = view_model_ = new SupportViewModel
            {
                Title = "Select a Company",
                ItemTapped = new Command<Company>(OnCompanySelected),
                MowerTapped = new Command<AllMowerResult>(OnMowerSelected),
                ResetCommand = new Command(OnReset),
                SwapCommand = new Command(OnSwap),
                LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand()),
            };

            // Starts the company list in its refreshing state; ExecuteLoadItemsCommand clears both
            // refresh flags when a load finishes.
            CompanyRefresh.IsRefreshing = true;
        }

        /// <summary>
        /// Returns the cached list unless a refresh is forced or nothing is cached yet. A
        /// non-success status, a 401 (which also logs out) or any exception gives null, and the
        /// cache is left unchanged.
        /// </summary>
        public async Task<List<AllMowerResult>> GetMowersAsync( bool force_refresh = false )
        {
            if( !force_refresh && mower_cache_ != null )
            {
                return mower_cache_;
            }

            var client = App.GetBackendHTTPClient(App.AccessToken, 10);
            string url = "api/mowers/list_all";
            try
            {
                var response = await client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync();
                    // The assignment both stores the deserialized list in the cache and returns
                    // it.
                    return mower_cache_ = JsonSerializer.Deserialize<List<AllMowerResult>>(result);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await App.Logout("Unauthorized.");
                }
            }
            catch (Exception ex )
            {
                
            }

            return null;
        }


        /// <summary>
        /// Reloads only the list whose refresh view is visible; Companies is refilled when the
        /// company view is shown, otherwise Mowers.
        /// </summary>
        async Task ExecuteLoadItemsCommand()
        {
            if (CompanyRefresh.IsVisible)
            {
                try
                {
                    view_model_.Companies.Clear();

                    var all_results = await data_store_.GetItemsAsync(force_refresh: true);
                    if (all_results != null) 
                    {
                        foreach (var store_data in all_results)
                        {
                            // For example, Name "Acme" and BranchName "North" give the label
                            // "Acme: North".
                            store_data.OverallName = store_data.Name + ": " + store_data.BranchName;
                            if (store_data.Id == App.SupportingBranchId)
                            {
                                store_data.Color = Color.Blue;
                            }
                            view_model_.Companies.Add(store_data);
                        }
                    }
                }
                catch (Exception ex)
                {

                }
            }
            else
            {
                try
                {
                    view_model_.Mowers.Clear();
                    // If this returns null, the Sort call throws and the catch below ends the load
                    // with Mowers left empty.
                    var mowers = await GetMowersAsync( force_refresh: true );
                    // Orders mowers by ascending machine serial number.
                    mowers.Sort( (AllMowerResult p1, AllMowerResult p2 ) => { return p1.MachineSerialNumber.CompareTo( p2.MachineSerialNumber ); } );
                    view_model_.Mowers.Clear();
                    foreach (var mower in mowers)
                    {
                        mower.Serial = mower.MachineSerialNumber.ToString();
                        mower.Branch = "Unknown";
                        // Linear search of the loaded companies for the mower's branch; the first
                        // match wins.
                        foreach( var company_data in view_model_.Companies )
                        {
                            if( (long) company_data.Id == mower.BranchId )
                            {
                                mower.Branch = company_data.Name + " ("+company_data.BranchName+")";
                                break;
                            }
                        }
                        // For example, serial 1234 in company Acme, branch North, gives "1234 Acme
                        // (North)"; with no match it gives "1234 Unknown".
                        mower.Serial = mower.Serial + " " + mower.Branch;
                        if( mower.BranchId == App.SupportingBranchId )
                        {
                            mower.Color = Color.Blue;
                        }
                        else
                        {
                            mower.Color = Color.Transparent;
                        }

                        view_model_.Mowers.Add(mower);
                    }
                }
                catch (Exception ex) { }
            }
            // Both flags are cleared whichever list was loaded, so neither spinner stays on.
            CompanyRefresh.IsRefreshing = false;
            MowerRefresh.IsRefreshing = false;
        }

        /// <summary>
        /// Shows the other list and, while Mowers is still empty, triggers a load that targets the
        /// list that has just become visible.
        /// </summary>
        async void OnSwap()
        {
            bool company_visible = CompanyRefresh.IsVisible;

            CompanyRefresh.IsVisible = !company_visible;
            MowerRefresh.IsVisible = company_visible;

            // The button names the list that the next swap will show, not the one currently
            // visible.
            SwapButton.Text = !company_visible ? "Mowers" : "Branches";
            Title = company_visible ? "Select a Mower": "Select a Company";

            if (view_model_.Mowers.Count == 0)
            {
                MowerRefresh.IsRefreshing = true;
                await ExecuteLoadItemsCommand();

            }
        }

        async void OnReset()
        {
            // Clears the supported branch and points the connection back at the current user's own
            // branch before returning to the previous page.
            App.SupportingBranchId = null;
            App.SupportingBranchName = null;
            App.connection_.branch_to_join_ = App.CurrentUser.BranchId;
            MowersPage.NeedsReset = true;
            ResetButton.IsEnabled = false;

            UpdateColors();

            await Shell.Current.GoToAsync("..");
        }

        void UpdateColors()
        {
            // uint.MaxValue serves as a "no selection" value, so no row is highlighted unless an
            // Id equals it.
            uint select_branch = App.SupportingBranchId == null ? uint.MaxValue : (uint) App.SupportingBranchId;

            for (int i=0;i< view_model_.Companies.Count;i++)
            {
                var company = view_model_.Companies[i];
                if (company.Id == select_branch)
                {
                    company.Color = Color.Blue;
                }
                else
                {
                    company.Color = Color.Transparent;
                }

                view_model_.Companies[i] = company;
            }
            for (int i = 0; i < view_model_.Mowers.Count; i++)
            {
                var mower = view_model_.Mowers[i];
                if (mower.BranchId == select_branch)
                {
                    mower.Color = Color.Blue;
                }
                else
                {
                    mower.Color = Color.Transparent;
                }

                view_model_.Mowers[i] = mower;
            }
        }

        /// <summary>
        /// Unlike company selection, choosing a mower stays on this page, so the new highlight is
        /// visible straight away.
        /// </summary>
        async void OnMowerSelected( AllMowerResult item)
        {
            if( item == null ) { return; }

            App.SupportingBranchName = item.Branch;
            App.SupportingBranchId = (uint) item.BranchId;
            App.connection_.branch_to_join_ = (uint)item.BranchId;
            ResetButton.IsEnabled = true;

            UpdateColors();

            MowersPage.NeedsReset = true;
        }
        async void OnCompanySelected(Company item)
        {
            if (item == null)
                return;

            App.SupportingBranchName = item.Name +" - " + item.BranchName;
            App.SupportingBranchId = item.Id;
            App.connection_.branch_to_join_ = item.Id;
            ResetButton.IsEnabled = true;

            UpdateColors();

            MowersPage.NeedsReset = true;

            await Shell.Current.GoToAsync("..");
        }

        protected override async void OnAppearing()
        {
            await App.EnforceLogin( );

            // Reset is only useful while a branch is being supported; this runs after the login
            // check completes.
            ResetButton.IsEnabled = App.SupportingBranchId != null;

            base.OnAppearing();

            appeared_ = true;
        }

        protected override void OnDisappearing()
        {
            appeared_ = false;
            base.OnDisappearing();
        }
    }
}
