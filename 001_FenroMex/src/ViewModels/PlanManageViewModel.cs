/*
 * Lists mowing plans for selection, keeping separate cached lists of active and archived plans
 * loaded from the plan data store. SortMethod chooses which list is shown and how it is ordered,
 * loading that list first if it is not loaded. UpdateItemsAndSort rebuilds the bound Items from
 * the chosen list, sorted relative to the connection's center position and filtered by the search
 * text. Tapping an active plan records it as SelectedItem and navigates back; the delete command
 * archives an active plan or restores an archived one, then reloads.
 */
using FenroMex.Models;
using FenroMex.Services;
using FenroMex.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace FenroMex.ViewModels
{
    public class PlanManageViewModel : BaseViewModel
    {
        private MowingPlan selected_item_;

        private Utilities.PlanSortMethod sort_method_;
        /// <summary>
        /// When the list for the new mode is still null, a load starts without being awaited, and
        /// Items is rebuilt at once from whatever is cached, so it stays empty until that load
        /// finishes and rebuilds it again.
        /// </summary>
        public Utilities.PlanSortMethod SortMethod
        {
            get { return sort_method_; }
            set {
                sort_method_ = value;

                if (value == Utilities.PlanSortMethod.ArchivedPlans && archived_plans_ == null)
                    ExecuteLoadItemsCommand();
                else if (value != Utilities.PlanSortMethod.ArchivedPlans && mowing_plans_ == null)
                    ExecuteLoadItemsCommand();

                UpdateItemsAndSort();
            }
        }

        private MowingPlanBackendDataStore data_store_ = null;
        /// <summary>
        /// Cache of active plans; null means not loaded yet or dropped after a restore.
        /// </summary>
        private List<MowingPlan> mowing_plans_;
        /// <summary>
        /// Cache of archived plans; null means not loaded yet or dropped after an archive.
        /// </summary>
        private List<MowingPlan> archived_plans_;
        private bool none_found_ = false;
        private bool loading_failed_ = false;

        public ObservableCollection<MowingPlan> Items { get; }

        public Command LoadItemsCommand { get; }
        public Command AddItemCommand { get; }
        public Command<MowingPlan> ItemTapped { get; }
        public Command<MowingPlan> ItemDeleted { get; }

        private string current_search_string_ = "";

        public PlanManageViewModel()
        {
            Title = "Select a Plan";
            Items = new ObservableCollection<MowingPlan>();
            data_store_ = MowingPlanBackendDataStore.Instance();

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            ItemTapped = new Command<MowingPlan>(OnItemSelected);
            ItemDeleted = new Command<MowingPlan>(OnItemDeleted);
            AddItemCommand = new Command(OnAddItem);
        }

        /// <summary>
        /// Fetches archived or active plans according to the mode when the call starts, and builds
        /// each plan's image from its points before caching the list. Items is cleared first, so on
        /// a null result or an exception it stays empty, LoadingFailed is set and the cache keeps
        /// its old value, letting a later mode change or reload try again.
        /// </summary>
        async Task ExecuteLoadItemsCommand()
        {
            IsBusy = true;

            try
            {
                LoadingFailed = false;

                Items.Clear();

                IEnumerable<MowingPlan> mowing_plans;
                bool archived = sort_method_ == Utilities.PlanSortMethod.ArchivedPlans;
                if (archived)
                    mowing_plans = await data_store_.GetArchivedItemsAsync(true);
                else
                    mowing_plans = await data_store_.GetItemsAsync(true);

                if (mowing_plans == null)
                {
                    IsBusy = false;
                    LoadingFailed = true;
                    return;
                }

                List<MowingPlan> list = new List<MowingPlan>();
                foreach (MowingPlan item in mowing_plans)
                {
                    PlanSelectViewModel.GeneratePlanImage(item, item.GetPointsLatLng());
                    list.Add(item);
                }

                // The result goes into the list that was asked for, even if the sort method changed
                // during the await.
                if (archived)
                    archived_plans_ = list;
                else
                    mowing_plans_ = list;
                
                UpdateItemsAndSort();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                LoadingFailed = true;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public bool NoneFound
        {
            get { return none_found_; }
            set { SetProperty(ref none_found_, value); }
        }

        public bool LoadingFailed
        {
            get { return loading_failed_; }
            set { SetProperty(ref loading_failed_, value); }
        }

        public void UpdateSearch(string text)
        {
            current_search_string_ = text;
            UpdateItemsAndSort();
        }

        /// <summary>
        /// Wraps each plan with the connection's center position, orders them with
        /// Utilities.SortPlans for the current mode, then fills Items. A search keeps a plan whose
        /// identifier or address contains the text, ignoring case and spaces: Oak St matches 12 Oak
        /// Street because oakst lies within 12oakstreet.
        /// </summary>
        private void UpdateItemsAndSort()
        {
            Items.Clear();
            NoneFound = false;

            Position center_position = App.connection_.GetCenterPosition();

            List<Models.SortedMowingPlan> sorted_mowing_plans = new List<Models.SortedMowingPlan>();

            List<MowingPlan> plan_items = sort_method_ == Utilities.PlanSortMethod.ArchivedPlans ? archived_plans_ : mowing_plans_;
            // Returning here leaves NoneFound false, so a list that is not loaded yet does not
            // count as no matches.
            if (plan_items == null)
                return;

            foreach (MowingPlan mowing_plan in plan_items)
            {
                sorted_mowing_plans.Add(new Models.SortedMowingPlan(mowing_plan, center_position));
            }

            sorted_mowing_plans = Utilities.SortPlans(sorted_mowing_plans, sort_method_);

            if (current_search_string_.Length == 0)
            {
                Items.Clear();
                foreach (Models.SortedMowingPlan sorted_mowing_plan in sorted_mowing_plans)
                {
                    Items.Add(sorted_mowing_plan.mowing_plan);
                }

                return;
            }

            string search_lower = current_search_string_.ToLower();

            foreach (Models.SortedMowingPlan sorted_mowing_plan in sorted_mowing_plans)
            {
                MowingPlan item = sorted_mowing_plan.mowing_plan;

                if (item.HumanReadableIdentifier.ToLower().Replace(" ", "").Contains(search_lower.Replace(" ", "")))
                {
                    Items.Add(item);
                }
                else if (item.Address.ToLower().Replace(" ", "").Contains(search_lower.Replace(" ", "")))
                {
                    Items.Add(item);
                }
            }

            // Set only after a non-empty search finds nothing.
            if (Items.Count == 0)
                NoneFound = true;
        }

        /// <summary>
        /// Always marks busy on appearing and clears the selection; that calls OnItemSelected with
        /// null, which returns at once.
        /// </summary>
        public void OnAppearing()
        {
            IsBusy = true;
            SelectedItem = null;
        }

        /// <summary>
        /// Setting this from a binding also runs OnItemSelected, which may navigate back.
        /// </summary>
        public MowingPlan SelectedItem
        {
            get => selected_item_;
            set
            {
                SetProperty(ref selected_item_, value);
                OnItemSelected(value);
            }
        }

        async void OnAddItem(object obj)
        {
        }

        /// <summary>
        /// Archived plans, those with a non-zero DeletionTime, cannot be selected. The chosen plan
        /// is stored in the backing field, which matters when reached through ItemTapped since that
        /// skips the setter, before navigating back one level.
        /// </summary>
        async void OnItemSelected(MowingPlan item)
        {
            if (item == null)
                return;

            if (item.DeletionTime.Ticks != 0)
                return;

            selected_item_ = item;

            await Shell.Current.GoToAsync($"..");
        }

        /// <summary>
        /// Moves a plan between active and archived. On success the cache of the list the plan
        /// moved into is dropped and the list for the current mode reloads.
        /// </summary>
        private async void OnItemDeleted(MowingPlan item)
        {
            if (item == null)
                return;

            selected_item_ = null;

            if (item.DeletionTime.Ticks != 0)
            {
                // Plan is already archived, restore it
                bool success = await data_store_.RestoreItemAsync(item.Id.ToString());

                if (success)
                {
                    mowing_plans_ = null;
                    await ExecuteLoadItemsCommand();
                }

                return;
            }

            // Archiving asks for confirmation first; a failed DeleteItemAsync leaves both caches
            // and Items unchanged.
            bool response = await Shell.Current.DisplayAlert("Archive Plan", $"Are you sure?", "Yes", "Cancel");
            if (response)
            {
                bool success = await data_store_.DeleteItemAsync(item.Id.ToString());

                if (success)
                {
                    archived_plans_ = null;
                    await ExecuteLoadItemsCommand();
                }
            }

        }

    }
}
