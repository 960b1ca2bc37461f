/*
 * Lists plans through PlanManageViewModel, lets the user choose a sort order or the archived view
 * from the toolbar, filters by search text, and reports the selected plan's Id when the page
 * disappears. The sort choice lives in static fields, so it carries over to later instances of the
 * page. OnAppearing hands that choice back to the view model and rebuilds the toolbar, and each
 * sort handler then updates the view model, the static fields and the label on the first toolbar
 * item together.
 */
using System;
using System.Collections.Generic;
using FenroMex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FenroMex.Models;
using Xamarin.Essentials;
using FenroMex.Services;


namespace FenroMex.Views
{
[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlanManagePage : ContentPage
    {
        PlanManageViewModel view_model_;
        /// <summary>
        /// Static, so the chosen order persists across page instances. The default Distance matches
        /// the default label below.
        /// </summary>
        static Utilities.PlanSortMethod sort_method_ = Utilities.PlanSortMethod.Distance;
        /// <summary>
        /// Holds the text of the first toolbar item. Each sort handler keeps it in step with
        /// sort_method_, so a rebuilt toolbar shows the current choice.
        /// </summary>
        static string sort_method_string_ = sort_by_location_string;
        const string sort_by_location_string = "Sort By: Location";
        const string sort_by_name_string = "Sort By: Name";
        const string sort_by_recent_string = "Sort By: Date (Newest)";
        const string sort_by_earliest_string = "Sort By: Date (Oldest)";
        const string archvied_string_ = "Archived Plans";

        /// <summary>
        /// Set to -1 when nothing is selected, otherwise to the selected plan's Id.
        /// </summary>
        protected int _navigationResult;

        public PlanManagePage()
        {
            InitializeComponent();
            BindingContext = view_model_ = new PlanManageViewModel();
        }       

        protected override async void OnAppearing()
        {
            // Login is enforced before the stored sort is applied or the view model is refreshed.
            await App.EnforceLogin();

            // Restores the remembered order before the view model's own OnAppearing runs.
            view_model_.SortMethod = sort_method_;

            base.OnAppearing();
            view_model_.OnAppearing();

            // Clearing first stops repeated appearances from stacking duplicate toolbar items.
            ToolbarItems.Clear();
            var menu_items =  GetSortToolbarItems();
            foreach (var menu_item in menu_items)
            {
                ToolbarItems.Add(menu_item);
            }
        }

        public void SortByLocation()
        {
            view_model_.SortMethod = Utilities.PlanSortMethod.Distance;
            sort_method_ = view_model_.SortMethod;
            // Index 0 is the primary label item built by GetSortToolbarItems, so this relies on
            // that item staying first. The chained assignment updates the static text and the
            // visible label at once.
            sort_method_string_ = ToolbarItems[0].Text = sort_by_location_string;
        }

        public void SortByName()
        {
            view_model_.SortMethod = Utilities.PlanSortMethod.Name;
            sort_method_ = view_model_.SortMethod;
            sort_method_string_ = ToolbarItems[0].Text = sort_by_name_string;
        }

        public void SortByNewest()
        {
            view_model_.SortMethod = Utilities.PlanSortMethod.DateLatest;
            sort_method_ = view_model_.SortMethod;
            sort_method_string_ = ToolbarItems[0].Text = sort_by_recent_string;
        }

        public void SortByOldest()
        {
            view_model_.SortMethod = Utilities.PlanSortMethod.DateEarliest;
            sort_method_ = view_model_.SortMethod;
            sort_method_string_ = ToolbarItems[0].Text = sort_by_earliest_string;
        }

        public void ViewArchived()
        {
            view_model_.SortMethod = Utilities.PlanSortMethod.ArchivedPlans;
            sort_method_ = view_model_.SortMethod;
            sort_method_string_ = ToolbarItems[0].Text = archvied_string_;
        }

        /// <summary>
        /// Does nothing on purpose: the primary item only displays the current sort.
        /// </summary>
        private void SortByLabelTapped()
        {
        }

        /// <summary>
        /// The first item is the primary label showing the current choice. The five secondary
        /// items, with priorities 0 to 4, each call one of the sort handlers above.
        /// </summary>
        private IList<ToolbarItem> GetSortToolbarItems()
        {
           return new List<ToolbarItem>()
                {
                    new ToolbarItem(
                        $"{sort_method_string_}",
                        "",
                        SortByLabelTapped,
                        ToolbarItemOrder.Primary,
                        0),
                    new ToolbarItem(
                        $"{sort_by_location_string}",
                        "",
                        SortByLocation,
                        ToolbarItemOrder.Secondary,
                        0),
                    new ToolbarItem(
                        $"{sort_by_name_string}",
                        "",
                        SortByName,
                        ToolbarItemOrder.Secondary,
                        1),
                    new ToolbarItem(
                        $"{sort_by_recent_string}",
                        "",
                        SortByNewest,
                        ToolbarItemOrder.Secondary,
                        2),
                    new ToolbarItem(
                        $"{sort_by_earliest_string}",
                        "",
                        SortByOldest,
                        ToolbarItemOrder.Secondary,
                        3),
                    new ToolbarItem(
                        $"{archvied_string_}",
                        "",
                        ViewArchived,
                        ToolbarItemOrder.Secondary,
                        4),
                };
        }

        public event Action<int> PageDisapearing;
        protected override void OnDisappearing()
        {
            // A null selection maps to -1, so subscribers can tell when no plan was chosen.
            _navigationResult = view_model_.SelectedItem == null ? -1 : view_model_.SelectedItem.Id;
            PageDisapearing?.Invoke(_navigationResult);

            // Once raised, every handler is detached, so each subscriber is notified only once. A
            // later disappearance raises nothing unless someone subscribes again.
            if (!(PageDisapearing is null))
            {
                foreach (Action<int> event_handler in PageDisapearing.GetInvocationList())
                {
                    PageDisapearing -= event_handler;
                }
            }

            base.OnDisappearing();
        }

        void SearchBar_TextChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e)
        {                                     
            // The cast assumes this handler is wired only to a SearchBar. The full current text is
            // passed on each change.
            var searchBar = (SearchBar)sender;
            view_model_.UpdateSearch(searchBar.Text);
        }
    }
}
