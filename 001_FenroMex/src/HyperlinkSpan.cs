/*
 * Span styled as an underlined blue link whose tap opens its bindable Url through the Launcher.
 */
using System;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace FenroMex
{
    public class HyperlinkSpan : Span
    {
        public static readonly BindableProperty UrlProperty = BindableProperty.Create("Url", typeof(string), typeof(HyperlinkSpan));

        public HyperlinkSpan()
        {
            // These colors are set in the constructor, so properties assigned later, such as in
            // XAML, override them.
            TextDecorations = TextDecorations.Underline;
            TextColor = Color.Blue;

            // The tap recognizer reads Url only at tap time, so a Url assigned after construction
            // is the one opened.
            GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async () =>
                {
                    await Launcher.OpenAsync(Url);
                })
            });
        }

        public string Url
        {
            get => (string)GetValue(UrlProperty);
            set => SetValue(UrlProperty, value);
        }
    }
}
