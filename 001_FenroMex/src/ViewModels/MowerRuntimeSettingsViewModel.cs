/*
 * Page model that only sets the inherited Title for mower settings.
 */
namespace FenroMex.ViewModels
{
    public class MowerRuntimeSettingsViewModel : BaseViewModel
    {
        public MowerRuntimeSettingsViewModel()
        {
            Title = "Mower Settings";
        }
    }
}
