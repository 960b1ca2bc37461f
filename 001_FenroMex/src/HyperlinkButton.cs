/*
 * Button that opens its bindable Url through the Xamarin.Essentials Launcher when pressed.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace FenroMex
{
    public class HyperlinkButton : Button
    {
        public static readonly BindableProperty UrlProperty = BindableProperty.Create("Url", typeof(string), typeof(HyperlinkButton));

        public HyperlinkButton()
        {
            // Url is read when the command runs, not when it is created, so a Url set after
            // construction still takes effect.
            Command = new Command(async () =>
            {
                await Launcher.OpenAsync(Url);
            });
        }

        public string Url
        {
            get => (string)GetValue(UrlProperty);
            set => SetValue(UrlProperty, value);
        }
    }
}
