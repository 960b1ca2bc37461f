/*
 * Holds the title, the company and mower collections, and command slots for the support page. The
 * constructor creates both collections, and the commands stay null until something outside assigns
 * them.
 */
using FenroMex.Models;
using System.Collections.ObjectModel;
using FenroMex.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FenroMex.ViewModels
{
    public class SupportViewModel : BaseViewModel
    {
        public ObservableCollection<Company> Companies { get; }
        public ObservableCollection<AllMowerResult> Mowers { get; }
        public Command SwapCommand { get; set; }
        public Command ResetCommand { get; set; }
        public Command LoadItemsCommand { get; set; }
        public Command<Company> ItemTapped { get; set; }
        public Command<AllMowerResult> MowerTapped { get; set; }

        public SupportViewModel()
        {
            Title = "Select a Company";
            Companies = new ObservableCollection<Company>();
            Mowers = new ObservableCollection<AllMowerResult>();
        }
    }
}
