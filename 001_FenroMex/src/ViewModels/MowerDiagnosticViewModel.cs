/*
 * Defines name/value rows for diagnostics and a page model whose collection of them is also
 * published through the static ItemsGlobal, which each new instance overwrites.
 */
using FenroMex.Models;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace FenroMex.ViewModels
{
    public class DiagnosticItem
    {
        public string item_name { get; set; }
        public string item_value { get; set; }
    }

    public class MowerDiagnosticViewModel : BaseViewModel
    {

        public static ObservableCollection<DiagnosticItem> ItemsGlobal = null;
        public ObservableCollection<DiagnosticItem> Items { get; }

        public MowerDiagnosticViewModel()
        {
            Title = "Diagnostics";
            Items = new ObservableCollection<DiagnosticItem>();
            ItemsGlobal = Items;
        }

    }
}
