/*
 * Page model whose only work is setting the inherited Title to About.
 */
namespace FenroMex.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public AboutViewModel()
        {
            Title = "About";
        }
    }
}
