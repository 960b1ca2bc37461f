/*
 * Builds the plan-properties settings page in code, with PlanPropertiesViewModel as its binding
 * context. A vertical root holds a settings stack of label-and-control rows, then a Cancel/Done
 * button row and a note label. Each row comes from CreateRow and CreateRowLabel. Colours go
 * through SetThemeColor, which reads application resource colours for light and dark themes.
 * Controls are kept in fields, and their events are wired to the page's handlers.
 */
using FenroMex.ViewModels;
using Xamarin.Forms;

namespace FenroMex.Views
{
    public partial class PlanPropertiesPage : ContentPage
    {
        private Label SliderValueLabel;
        private Slider SpeedSlider;
        private Entry OverlapWidth;
        private Picker StripePicker;
        private StackLayout StripeAngleLayout;
        private Label StripeAngleValueLabel;
        private Label StripeAngleLabel;
        private Button StripeAngleSlider;
        private CheckBox ReturnToStartCB;
        private Picker PerimeterPicker;
        private CheckBox MowPerimeterCB;
        private CheckBox EnablePTOCB;
        private CheckBox SleepWhenCompleteCB;
        private Button ButtonCancel;
        private Button ButtonSave;

        private void InitializeComponent()
        {
            SetThemeColor(this, VisualElement.BackgroundColorProperty, "Secondary", "Accent");
            NavigationPage.SetHasNavigationBar(this, false);
            BindingContext = new PlanPropertiesViewModel();

            var rootLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Vertical
            };
            SetThemeColor(rootLayout, VisualElement.BackgroundColorProperty, "Secondary", "Accent");

            var settingsLayout = new StackLayout
            {
                HeightRequest = 10000d,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(20),
                VerticalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Vertical
            };
            SetThemeColor(settingsLayout, VisualElement.BackgroundColorProperty, "Secondary", "Accent");

            SliderValueLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TranslationX = 60d,
                FontSize = 17d
            };
            SetThemeColor(SliderValueLabel, Label.TextColorProperty, "Accent", "Secondary");
            settingsLayout.Children.Add(SliderValueLabel);

            var speedRow = CreateRow(15d, false);
            speedRow.Children.Add(CreateRowLabel("Mow Speed", LayoutOptions.Center, 10000d));
            SpeedSlider = new Slider
            {
                Minimum = 0d,
                Maximum = 20d,
                WidthRequest = 190d
            };
            SetThemeColor(SpeedSlider, Slider.MaximumTrackColorProperty, "Accent", "Secondary");
            SetThemeColor(SpeedSlider, Slider.MinimumTrackColorProperty, "Accent", "Secondary");
            SpeedSlider.ValueChanged += SpeedSlider_ValueChanged;
            speedRow.Children.Add(SpeedSlider);
            settingsLayout.Children.Add(speedRow);

            var overlapRow = CreateRow(9d, false);
            overlapRow.Children.Add(CreateRowLabel("Overlap Distance (in)", LayoutOptions.Center, 10000d));
            OverlapWidth = new Entry
            {
                WidthRequest = 140d,
                Keyboard = Keyboard.Numeric,
                MaxLength = 4,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                PlaceholderColor = ResourceColor("Secondary"),
                IsReadOnly = false
            };
            overlapRow.Children.Add(OverlapWidth);
            settingsLayout.Children.Add(overlapRow);

            var patternRow = CreateRow(60d, false);
            patternRow.Children.Add(CreateRowLabel("Cut Pattern", LayoutOptions.Center, 10000d));
            StripePicker = new Picker
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Title = "Cut Pattern",
                WidthRequest = 190d,
                HorizontalTextAlignment = TextAlignment.Center
            };
            StripePicker.SelectedIndexChanged += StripePicker_SelectedIndexChanged;
            StripePicker.Items.Add("Stripe");
            StripePicker.Items.Add("Cross-hatch");
            StripePicker.Items.Add("Spiral");
            patternRow.Children.Add(StripePicker);
            settingsLayout.Children.Add(patternRow);

            StripeAngleLayout = new StackLayout
            {
                WidthRequest = 10000d
            };
            StripeAngleValueLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TranslationX = 60d,
                FontSize = 17d
            };
            SetThemeColor(StripeAngleValueLabel, Label.TextColorProperty, "Accent", "Secondary");
            StripeAngleLayout.Children.Add(StripeAngleValueLabel);
            var stripeAngleRow = CreateRow(15d, false);
            StripeAngleLabel = CreateRowLabel("Stripe Angle", LayoutOptions.Center, 1000d);
            stripeAngleRow.Children.Add(StripeAngleLabel);
            StripeAngleSlider = new Button
            {
                Text = "Edit"
            };
            StripeAngleSlider.Clicked += StripeAngleSlider_Clicked;
            stripeAngleRow.Children.Add(StripeAngleSlider);
            StripeAngleLayout.Children.Add(stripeAngleRow);
            settingsLayout.Children.Add(StripeAngleLayout);

            var returnRow = CreateRow(60d, true);
            returnRow.Children.Add(CreateRowLabel("Return to Start?", LayoutOptions.Center, 10000d));
            ReturnToStartCB = new CheckBox
            {
                VerticalOptions = LayoutOptions.End
            };
            returnRow.Children.Add(ReturnToStartCB);
            settingsLayout.Children.Add(returnRow);

            var perimeterRow = CreateRow(60d, false);
            perimeterRow.Children.Add(CreateRowLabel("Perimeter Mode", LayoutOptions.Center, 10000d));
            PerimeterPicker = new Picker
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Title = "Cut Pattern",
                WidthRequest = 190d,
                HorizontalTextAlignment = TextAlignment.Center
            };
            PerimeterPicker.SelectedIndexChanged += PerimeterPicker_SelectedIndexChanged;
            PerimeterPicker.Items.Add("Mow Perimeter First");
            PerimeterPicker.Items.Add("Mow Perimeter Last");
            PerimeterPicker.Items.Add("Skip Perimeter");
            perimeterRow.Children.Add(PerimeterPicker);
            settingsLayout.Children.Add(perimeterRow);

            var mowPerimeterRow = CreateRow(60d, true);
            mowPerimeterRow.Children.Add(CreateRowLabel("Re-mow Outer Perimeter?", LayoutOptions.Start, 10000d));
            MowPerimeterCB = new CheckBox
            {
                VerticalOptions = LayoutOptions.End
            };
            mowPerimeterRow.Children.Add(MowPerimeterCB);
            settingsLayout.Children.Add(mowPerimeterRow);

            var ptoRow = CreateRow(60d, true);
            ptoRow.Children.Add(CreateRowLabel("Enable PTO?", LayoutOptions.Start, 10000d));
            EnablePTOCB = new CheckBox
            {
                VerticalOptions = LayoutOptions.End
            };
            ptoRow.Children.Add(EnablePTOCB);
            settingsLayout.Children.Add(ptoRow);

            var sleepRow = CreateRow(60d, true);
            sleepRow.Children.Add(CreateRowLabel("Sleep When Finished?", LayoutOptions.Start, 10000d));
            SleepWhenCompleteCB = new CheckBox
            {
                VerticalOptions = LayoutOptions.End
            };
            sleepRow.Children.Add(SleepWhenCompleteCB);
            settingsLayout.Children.Add(sleepRow);

            rootLayout.Children.Add(settingsLayout);

            var buttonLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(20)
            };
            ButtonCancel = new Button
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(10),
                Text = "Cancel"
            };
            ButtonCancel.Clicked += ButtonCancel_Clicked;
            buttonLayout.Children.Add(ButtonCancel);
            ButtonSave = new Button
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(10),
                Text = "Done"
            };
            ButtonSave.Clicked += ButtonSave_Clicked;
            buttonLayout.Children.Add(ButtonSave);
            rootLayout.Children.Add(buttonLayout);

            var noteLayout = new StackLayout();
            noteLayout.Children.Add(new Label
            {
                Text = "Note that these are temporary changes until saved",
                HorizontalOptions = LayoutOptions.Center
            });
            rootLayout.Children.Add(noteLayout);

            Content = rootLayout;
        }

        private static StackLayout CreateRow(double spacing, bool padRight)
        {
            var row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = spacing,
                WidthRequest = 10000d
            };
            // Only the checkbox rows pass true; the 20-unit right padding sets their boxes in from
            // the edge.
            if (padRight)
            {
                row.Padding = new Thickness(0, 0, 20, 0);
            }
            return row;
        }

        private static Label CreateRowLabel(string text, LayoutOptions verticalOptions, double widthRequest)
        {
            var label = new Label
            {
                Text = text,
                VerticalOptions = verticalOptions,
                WidthRequest = widthRequest,
                FontSize = 20d
            };
            SetThemeColor(label, Label.TextColorProperty, "Accent", "Secondary");
            return label;
        }

        private static void SetThemeColor(BindableObject target, BindableProperty property, string lightKey, string darkKey)
        {
            // The first resource colour applies in the light theme and the second in the dark
            // theme.
            target.SetAppThemeColor(property, ResourceColor(lightKey), ResourceColor(darkKey));
        }

        private static Color ResourceColor(string key)
        {
            // The cast throws if the resource under this key is not a Color.
            return (Color)Application.Current.Resources[key];
        }
    }
}
