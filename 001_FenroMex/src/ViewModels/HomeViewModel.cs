/*
 * Sets the inherited Title and exposes a command that opens a fixed web page in the system browser
 * through Xamarin.Essentials Browser.
 */
using System;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FenroMex.ViewModels
{
    public class HomeViewModel : BaseViewModel
    {
        public HomeViewModel()
        {
            Title = "Home";

            OpenWebCommand = new Command(async() => await Browser.OpenAsync("https://www.mowermaker.example"));
        }

        public ICommand OpenWebCommand { get; }
    }
}
