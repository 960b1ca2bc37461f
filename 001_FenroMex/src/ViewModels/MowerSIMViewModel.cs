/*
 * Defines SIM rows with time, value and description, and a page model whose collection has no
 * static reference. Tapping a row runs ItemTapped, which shows its value as the alert title and
 * its description as the message.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace FenroMex.ViewModels
{
    public class SIMLogItem
    {
        public string item_time { get; set; }
        public string item_value { get; set; }
        public string item_description { get; set; }
    }

    public class MowerSIMViewModel : BaseViewModel
    {

        public ObservableCollection<SIMLogItem> Items { get; }

        public Command<SIMLogItem> ItemTapped { get; }

        public MowerSIMViewModel()
        {
            Title = "SIM Info";
            Items = new ObservableCollection<SIMLogItem>();

            ItemTapped = new Command<SIMLogItem>(OnItemSelected);
        }

        async void OnItemSelected(SIMLogItem obj)
        {
            await Shell.Current.DisplayAlert(obj.item_value, obj.item_description, "Ok");
        }

    }
}
