/*
 * Shows an editable popup of NTRIP connection settings, prefilled from a colon-separated login
 * string and reporting the edited string through UserSubmitted on save. Cancel and background taps
 * close every open popup, and the mount point button opens a MountPointPopup for the current
 * server and port, copying the chosen name back.
 */
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FenroMex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NTRIPLoginPopup : Rg.Plugins.Popup.Pages.PopupPage
    {
        public NTRIPLoginPopup(string login_string)
        {
            InitializeComponent();

            string[] login_strings = login_string.Split(':');

            // Only a seven-field string prefills the entries, and fields 0 and 1 are skipped; any
            // other field count leaves them blank.
            if (login_strings.Length == 7)
            {
                this.ServerEntry.Text = login_strings[2];
                this.PortEntry.Text = login_strings[3];
                this.MountPointEntry.Text = login_strings[4];
                this.UsernameEntry.Text = login_strings[5];
                this.PasswordEntry.Text = login_strings[6];
            }
        }

        private void OnSave(object sender, EventArgs e)
        {
            // Builds the same seven-field layout the constructor parses, with the first two fields
            // fixed.
            string output = "TCP:RTCM32:" + this.ServerEntry.Text + ":" + this.PortEntry.Text + ":" + this.MountPointEntry.Text + ":" + this.UsernameEntry.Text + ":" + this.PasswordEntry.Text;
            OnUserSubmitted(output);
        }

        public event EventHandler<String> UserSubmitted;
        protected virtual void OnUserSubmitted(String e)
        {
            UserSubmitted?.Invoke(this, e);
        }

        void OnCancel(object sender, EventArgs e)
        {
            CloseAllPopup();
        }

        protected override bool OnBackgroundClicked()
        {
            CloseAllPopup();
            // Returning false stops the popup library's own background-close step, since
            // CloseAllPopup already pops every popup.
            return false;
        }

        private async void CloseAllPopup()
        {
            await PopupNavigation.Instance.PopAllAsync();
        }

        private async void MountPointButton_Clicked(object sender, EventArgs e)
        {
            MountPointPopup popup = new MountPointPopup(ServerEntry.Text, PortEntry.Text);
            popup.PageDisapearing += ((MountPoint result) =>
            {
                // A null result leaves the current mount point text unchanged.
                if(result != null)
                {
                    MountPointEntry.Text = result.Name;
                }
            });
            await this.Navigation.PushPopupAsync(popup);
        }
    }
}
