/*
 * Page model that only sets the inherited Title to Monitor.
 */
namespace FenroMex.ViewModels
{
    public class MonitorViewModel : BaseViewModel
    {
        public MonitorViewModel()
        {
            Title = "Monitor";
        }
    }
}
