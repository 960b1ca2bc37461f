/*
 * A Xamarin.Forms page that lists mowing plans through a PlanSelectViewModel, filters them by
 * search text and lets the user pick the sort order from toolbar items. The chosen sort method and
 * its label sit in static fields, so a later page instance starts with the last choice. On
 * appearing the page first awaits login and then rebuilds its toolbar. On disappearing it hands
 * the view model's selected plan to PageDisapearing subscribers and then removes every subscriber.
 */
using FenroMex.Models;
using static FenroMex.Utilities;
using FenroMex.ViewModels;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FenroMex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlanSelectPage : ContentPage
    {
        /// <summary>
        /// Also serves as the BindingContext, so sort and search changes made through it reach the
        /// bound view.
        /// </summary>
        private PlanSelectViewModel view_model_;

        public class MowedPlan
        {
            public DateTime execution_time { get; set; }
            public string properties { get; set; }
            public DateTime progress_time { get; set; }
            public int progress { get; set; }
            public byte[] exterior_points { get; set; }
            public byte[] interior_points { get; set; }
            public byte[] plan_points { get; set; }
        }

        public PlanSelectPage()
        {
            InitializeComponent();
            this.BindingContext = view_model_ = new PlanSelectViewModel(null, sort_method_);
        }

        public PlanSelectPage([Optional] MowPage.MapMower selectedMower)
        {
            InitializeComponent();
            this.BindingContext = view_model_ = new PlanSelectViewModel(selectedMower, sort_method_);
        }

        /// <summary>
        /// Static, so the sort order outlives a single page: each constructor passes it to the new
        /// view model.
        /// </summary>
        private static PlanSortMethod sort_method_ = PlanSortMethod.Distance;

        private const string sort_by_location_string = "Sort By: Location";
        private const string sort_by_name_string = "Sort By: Name";
        private const string sort_by_recent_string = "Sort By: Date (Newest)";
        private const string sort_by_earliest_string = "Sort By: Date (Oldest)";
        private const string sort_by_recentplans_string = "Recently Mowed Plans";
        /// <summary>
        /// Text of the primary toolbar item; each SortBy method updates it together with
        /// sort_method_ so the two stay matched.
        /// </summary>
        private static string sort_method_string_ = sort_by_location_string;


        protected override async void OnAppearing()
        {
            // Login is awaited before the base call and the view model refresh run.
            await App.EnforceLogin();

            base.OnAppearing();

            view_model_.OnAppearing();

            // Clearing first keeps repeated appearances from stacking duplicate items; the rebuilt
            // list puts the current-sort label at index 0.
            this.ToolbarItems.Clear();
            foreach (var item in GetSortToolbarItems())
                this.ToolbarItems.Add(item);
        }

        public void SortByLocation()
        {
            view_model_.SortMethod = PlanSortMethod.Distance;
            sort_method_ = view_model_.SortMethod;
            // Index 0 is the primary label item from GetSortToolbarItems, so this needs
            // OnAppearing to have filled the toolbar first.
            sort_method_string_ = ToolbarItems[0].Text = sort_by_location_string;
        }

        public void SortByName()
        {
            view_model_.SortMethod = PlanSortMethod.Name;
            sort_method_ = view_model_.SortMethod;
            sort_method_string_ = ToolbarItems[0].Text = sort_by_name_string;
        }

        public void SortByNewest()
        {
            view_model_.SortMethod = PlanSortMethod.DateLatest;
            sort_method_ = view_model_.SortMethod;
            sort_method_string_ = ToolbarItems[0].Text = sort_by_recent_string;
        }

        public void SortByOldest()
        {
            view_model_.SortMethod = PlanSortMethod.DateEarliest;
            sort_method_ = view_model_.SortMethod;
            sort_method_string_ = ToolbarItems[0].Text = sort_by_earliest_string;
        }

        public void SortByRecent()
        {
            view_model_.SortMethod = PlanSortMethod.RecentPlans;
            sort_method_ = view_model_.SortMethod;
            sort_method_string_ = ToolbarItems[0].Text = sort_by_recentplans_string;
        }

        private void SortByLabelTapped()
        {
        }

        /// <summary>
        /// The primary item only shows the current sort label; the five secondary items go in the
        /// overflow menu in priority order 0 to 4 and each switches the sort.
        /// </summary>
        private IList<ToolbarItem> GetSortToolbarItems()
        {
            return new List<ToolbarItem>()
            {
                new ToolbarItem(sort_method_string_, "", SortByLabelTapped, ToolbarItemOrder.Primary, 0),
                new ToolbarItem(sort_by_location_string, "", SortByLocation, ToolbarItemOrder.Secondary, 0),
                new ToolbarItem(sort_by_name_string, "", SortByName, ToolbarItemOrder.Secondary, 1),
                new ToolbarItem(sort_by_recent_string, "", SortByNewest, ToolbarItemOrder.Secondary, 2),
                new ToolbarItem(sort_by_earliest_string, "", SortByOldest, ToolbarItemOrder.Secondary, 3),
                new ToolbarItem(sort_by_recentplans_string, "", SortByRecent, ToolbarItemOrder.Secondary, 4),
            };
        }

        public event Action<MowingPlan> PageDisapearing;

        protected override void OnDisappearing()
        {
            view_model_.OnDisappearing();

            // Subscribers receive whichever plan the view model holds as selected when the page
            // leaves.
            PageDisapearing?.Invoke(view_model_.SelectedItem);

            // Each delegate is removed after the call, so a handler runs for one disappearance
            // only and must be subscribed again for the next.
            if (PageDisapearing != null)
            {
                foreach (Action<MowingPlan> e in PageDisapearing.GetInvocationList())
                {
                    PageDisapearing -= e;
                }
            }

            base.OnDisappearing();
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchBar searchBar = (SearchBar)sender;
            // The whole current text is passed on each change, not just the edit.
            view_model_.UpdateSearch(searchBar.Text);
        }
    }
}
