/*
 * Loads the page's XAML at runtime, then looks up each named element and stores it in the page's
 * matching field.
 */
using FenroMex.Models;
using FenroMex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace FenroMex.Views
{
    [XamlFilePath("Views\\MowersPage.xaml")]
    public partial class MowersPage : ContentPage
    {
        private void __InitComponentRuntime() {
            // Must run before the lookups below, because the named elements only exist once the
            // XAML has been loaded.
            this.LoadFromXaml(typeof (MowersPage));
            // The element named "MachinesPage" is fetched as a MowersPage, the page's own type.
            MachinesPage = this.FindByName<MowersPage>("MachinesPage");
            DisconnectedLabel = this.FindByName<Label>("DisconnectedLabel");
            searchBar = this.FindByName<SearchBar>("searchBar");
            noMowersFoundLabel = this.FindByName<Label>("noMowersFoundLabel");
            LoadingFailedLabel = this.FindByName<Label>("LoadingFailedLabel");
            ItemsListView = this.FindByName<CollectionView>("ItemsListView");
        }
    }
}
