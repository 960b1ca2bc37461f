/*
 * Defines log rows with time, value and description, and a page model whose observable collection
 * is published through the static ItemsGlobal, which the newest instance overwrites. Tapping a row
 * runs ItemTapped, which shows the row's value and description in a Shell alert.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace FenroMex.ViewModels
{
    public class LogItem
    {
        public string item_time { get; set; }
        public string item_value { get; set; }
        public string item_description { get; set; }
    }

    public class MowerLogViewModel : BaseViewModel
    {

        public static ObservableCollection<LogItem> ItemsGlobal = null;
        public ObservableCollection<LogItem> Items { get; }

        public Command<LogItem> ItemTapped { get; }

        public MowerLogViewModel()
        {
            Title = "Logs";
            Items = new ObservableCollection<LogItem>();
            ItemsGlobal = Items;

            ItemTapped = new Command<LogItem>(OnItemSelected);
        }

        async void OnItemSelected(LogItem obj)
        {
            await Shell.Current.DisplayAlert(obj.item_value, obj.item_description, "Ok");
        }

    }
}
