/*
 * Page model that only sets the inherited Title for the login page.
 */
namespace FenroMex.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        public LoginViewModel()
        {
            Title = "LorlaRo Login";
        }
    }
}
