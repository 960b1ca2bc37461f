/*
 * Shows a searchable list of mowers from a MowersViewModel that is set as the binding context,
 * with the whole layout built in code. On each appearance outside modal navigation, the page
 * forwards the event to the view model and checks the server link twice a second to show or hide
 * the disconnected banner. It can also force a reload, and it saves the machines connection
 * details to preferences on a background task. Search text is kept while the page is hidden, and
 * each change is passed to the view model for filtering.
 */
using FenroMex.Models;
using FenroMex.ViewModels;
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FenroMex.Views
{
    public partial class MowersPage : ContentPage
    {
        private MowersPage MachinesPage;
        private Label DisconnectedLabel;
        private SearchBar searchBar;
        private Label noMowersFoundLabel;
        private Label LoadingFailedLabel;
        private CollectionView ItemsListView;

        private string _cachedSearchText = string.Empty;
        private bool appeared_ = false;

        /// <summary>
        /// Set when technician mode or the supported branch changes; the list reloads when next
        /// shown.
        /// </summary>
        public static bool NeedsReset = false;

        protected override void OnAppearing()
        {
            // Skipped while a modal is open, so covering and uncovering the page with a modal
            // neither restarts nor stops the banner timer.
            if (Navigation.ModalStack.Count > 0)
                return;

            base.OnAppearing();

            viewModel.OnAppearing();
            // The banner follows the data server link while the page is shown.
            if (!appeared_)
            {
                appeared_ = true;
                // The callback's return value keeps the timer running; OnDisappearing clears
                // appeared_, so the timer ends on its next tick.
                Device.StartTimer(TimeSpan.FromSeconds(0.5), () => { DisconnectedLabel.IsVisible = !App.connection_.Connected(); return appeared_; });
            }
            if (NeedsReset)
            {
                NeedsReset = false;
                // IsBusy is bound two-way to the RefreshView's IsRefreshing, so the list enters
                // its refreshing state, which runs the bound LoadItemsCommand.
                viewModel.IsBusy = true;
            }

            // Sync function in parallel
            Task.Run(() =>
            {
                // Failures here are only logged, so a bad connection record never raises an error
                // on the UI side.
                try
                {
                    // A connection that is specified but invalid is kept under a key of its own, so
                    // the stored "last valid" value keeps the good connection.
                    if (App.IsMachinesConnectionSpecified() && !App.IsMachinesConnectionValid())
                    {
                        var invalidConnectionInfo = App.GetMachinesConnectionInfo();
                        var invlidBackedString = JsonSerializer.Serialize(
                            invalidConnectionInfo,
                            AppJsonContext.Default.ConnectionInfo);

                        Preferences.Set("LAST_INVALID_MACHINES_CONNECTION", invlidBackedString);
                    }

                    if (App.IsMachinesConnectionValid())
                    {
                        var validConnectionInfo = App.GetMachinesConnectionInfo();
                        if (validConnectionInfo != null)
                        {
                            var validBackedString = JsonSerializer.Serialize(
                                validConnectionInfo,
                                AppJsonContext.Default.ConnectionInfo);

                            Preferences.Set("LAST_VALID_MACHINES_CONNECTION", validBackedString);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Error saving connection info: {ex.Message}");
                }
            });

            if (searchBar.Text != _cachedSearchText)
            {
                // Setting Text raises TextChanged, which reapplies the saved filter through the
                // view model.
                searchBar.Text = _cachedSearchText;
            }
        }

        protected override void OnDisappearing()
        {
            if (Navigation.ModalStack.Count > 0)
                return;

            base.OnDisappearing();
            appeared_ = false;

            _cachedSearchText = searchBar.Text ?? string.Empty;
        }

        MowersViewModel viewModel;

        public MowersPage()
        {

            InitializeComponent();

            // The bindings made in InitializeComponent resolve once this context is set.
            BindingContext = viewModel = new MowersViewModel();
        }

        private void InitializeComponent()
        {
            MachinesPage = this;
            SetBinding(TitleProperty, new Binding("Title"));

            var connectItem = new ToolbarItem { Text = "Connect" };
            connectItem.SetBinding(MenuItem.CommandProperty, new Binding("ConnectAnyPushed"));
            ToolbarItems.Add(connectItem);

            var layout = new StackLayout { Spacing = 0 };
            layout.SetAppThemeColor(VisualElement.BackgroundColorProperty, ResourceColor("Secondary"), ResourceColor("Accent"));

            DisconnectedLabel = new Label
            {
                Text = "Disconnected From Server",
                IsVisible = false,
                BackgroundColor = Color.DarkRed,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 16
            };
            DisconnectedLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("Accent"), ResourceColor("Secondary"));
            DisconnectedLabel.SetDynamicResource(VisualElement.StyleProperty, "ListItemTextStyle");
            layout.Children.Add(DisconnectedLabel);

            searchBar = new SearchBar
            {
                Placeholder = "Enter Serial Number...",
                MaxLength = 6,
                Keyboard = Keyboard.Numeric
            };
            searchBar.SetAppThemeColor(VisualElement.BackgroundColorProperty, ResourceColor("Secondary"), ResourceColor("Accent"));
            searchBar.TextChanged += SearchBar_TextChanged;
            layout.Children.Add(searchBar);

            noMowersFoundLabel = new Label
            {
                Text = "NO MOWERS FOUND",
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(20)
            };
            noMowersFoundLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("NoneFound"));
            noMowersFoundLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("Accent"), ResourceColor("Secondary"));
            layout.Children.Add(noMowersFoundLabel);

            LoadingFailedLabel = new Label
            {
                Text = "LOADING FAILED",
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(20)
            };
            LoadingFailedLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("LoadingFailed"));
            LoadingFailedLabel.SetAppThemeColor(Label.TextColorProperty, ResourceColor("Accent"), ResourceColor("Secondary"));
            layout.Children.Add(LoadingFailedLabel);

            var refreshView = new RefreshView();
            refreshView.SetBinding(RefreshView.CommandProperty, new Binding("LoadItemsCommand"));
            refreshView.SetBinding(RefreshView.IsRefreshingProperty, new Binding("IsBusy", BindingMode.TwoWay));

            ItemsListView = new CollectionView
            {
                SelectionMode = SelectionMode.None,
                ItemTemplate = new DataTemplate(new MowerRowTemplate().LoadDataTemplate)
            };
            ItemsListView.SetAppThemeColor(VisualElement.BackgroundColorProperty, ResourceColor("Secondary"), ResourceColor("Accent"));
            ItemsListView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("Items"));

            refreshView.Content = ItemsListView;
            layout.Children.Add(refreshView);

            Content = layout;
        }

        private static Color ResourceColor(string key)
        {
            // The key must exist in the application resources and hold a Color, or the lookup or
            // the cast throws.
            return (Color)Application.Current.Resources[key];
        }

        /// <summary>
        /// Runs on every keystroke and filters the list by the text.
        /// </summary>
        void SearchBar_TextChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            viewModel.OnSearchCallback(e.NewTextValue ?? string.Empty);
        }
    }
}
