/*
 * Supplies only the title for the updates page and holds no other state.
 */
namespace FenroMex.ViewModels
{
    public class UpdateViewModel : BaseViewModel
    {
        public UpdateViewModel()
        {
            Title = "Available Updates";
        }
    }
}
