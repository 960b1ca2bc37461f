/*
 * Holds the row data for the mower list on the Mow page, plus two page models. MowViewModel
 * creates an empty observable collection and publishes it through the static ItemsGlobal, so other
 * code can fill the list without a reference to the instance; each new instance replaces that
 * static reference. PlanPropertiesViewModel keeps a static StripeAngle string shared by all its
 * instances.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace FenroMex.ViewModels
{
    public class MowerDetailStruct
    {
        public string line1_text { get; set; }
        public string line2_text { get; set; }
        public Color line2_text_color { get; set; }
        public string fuel_text { get; set; }
        public uint serial_num { get; set; }
        public double left_column_width { get; set; }
        public double right_column_width { get; set; }
        public Color accent_color { get; set; }
        public bool is_selected { get; set; }

        public String fuel_image_source { get; set; }
        public String pauseresume_image_source { get; set; }
        public String signal_image_source { get; set; }

        /// <summary>
        /// Rows start fully opaque unless a caller lowers this.
        /// </summary>
        public double opacity { get; set; } = 1.0;

        public ActionButtonState actionButtonState = ActionButtonState.Nothing;
    }

    public class MowViewModel : BaseViewModel
    {
        public static ObservableCollection<MowerDetailStruct> ItemsGlobal = null;
        public ObservableCollection<MowerDetailStruct> Items { get; }

        public MowViewModel()
        {
            Title = "Mow";
            Items = new ObservableCollection<MowerDetailStruct>();
            ItemsGlobal = Items;
        }

    }

    public class PlanPropertiesViewModel : BaseViewModel
    {
        public static string StripeAngle;

        public PlanPropertiesViewModel()
        {
            Title = "Plan Properties";
        }
    }
}
