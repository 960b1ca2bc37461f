/*
 * Page model that only sets the inherited Title to General Settings.
 */
namespace FenroMex.ViewModels
{
    public class MowerSettingsViewModel : BaseViewModel
    {
        public MowerSettingsViewModel()
        {
            Title = "General Settings";
        }
    }
}
