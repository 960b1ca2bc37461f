/*
 * Builds a tabbed page for one mower; tabs appear in the order added, so the runtime tab leads
 * only when connected.
 */
using Xamarin.Forms;

namespace FenroMex.Views
{
    class ConfigureMowerTabPage : TabbedPage
    {
        public ConfigureMowerTabPage(MowerData mower)
        {
            Title = $"Mower {mower.serial_number}";

            if(mower.connected)
                Children.Add(new MowerRuntimeSettingsPage(mower));

            Children.Add(new MowerSettingsPage(mower));

            // Diagnostic and log tabs receive only the serial number.
            if (App.ShowTechnicianOptions())
            {
                Children.Add(new MowerDiagnosticPage(mower.serial_number));
                Children.Add(new MowerLogPage(mower.serial_number));
            }
            
        }
    }
}
