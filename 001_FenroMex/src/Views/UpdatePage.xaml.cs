/*
 * Shows a mower's changelog; confirming asks the shared app connection to update that mower,
 * navigates back, then raises UpdateApplied, while declining only navigates back.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FenroMex.Views
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class UpdatePage : ContentPage
  {
    private UInt32 mower_serial_number_;

    public UpdatePage(UInt32 mower_id, string changelog)
    {
      InitializeComponent();
      Changelog.Text = changelog;
      mower_serial_number_ = mower_id;
    }

    public event EventHandler UpdateApplied;

    private async void OnYes(object sender, EventArgs e)
    {
      // start update
      App.connection_.UpdateMower(mower_serial_number_);
      await Shell.Current.GoToAsync("..");
      // Raised only after the back navigation finishes, so subscribers run once this page has been
      // left.
      UpdateApplied?.Invoke(this, e);
    }

    private async void OnNo(object sender, EventArgs e)
    {
      await Shell.Current.GoToAsync("..");
    }
  }
}
