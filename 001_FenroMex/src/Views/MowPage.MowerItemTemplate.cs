/*
 * Builds in code the visual tree for one row of the mower list. A DataTemplate wraps
 * LoadMowerItemTemplate, and every changing value reaches the views through bindings, by property
 * name, to the row's binding context. The row is two nested frames around a two-column outer grid
 * whose column widths are bound through a converter; the converter is found in page resources
 * first, then in application resources. A green frame fills the left column, and the content grid
 * spans both columns on top of it, holding a check mark, a pause/resume icon with a signal
 * overlay, two text lines and a fuel gauge.
 */
using Xamarin.Forms;

namespace FenroMex.Views
{
    public partial class MowPage : ContentPage
    {
        //
        // Mower list item template
        //

        DataTemplate CreateMowerItemTemplate()
        {
            // Passing the method rather than a finished view lets the template run
            // LoadMowerItemTemplate each time it builds a row, so separate rows get separate view
            // instances.
            return new DataTemplate(LoadMowerItemTemplate);
        }

        /// <summary>
        /// When both dictionaries hold the key, the page's entry wins. If only the application
        /// holds it, the application's indexer is used; a stored value that is not an
        /// IValueConverter throws InvalidCastException at the cast.
        /// </summary>
        IValueConverter FindConverter(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out object value))
                return (IValueConverter)value;

            return (IValueConverter)Application.Current.Resources[key];
        }

        object LoadMowerItemTemplate()
        {
            // This is fetched before any view is built because both outer column bindings near the
            // end of the method depend on it.
            IValueConverter grid_length_converter = FindConverter("numberToGridLengthConverter");

            // Selection check mark
            var selected_image = new Image
            {
                StyleId = "selected_image",
                Source = ImageSource.FromFile("checkmark.png"),
                WidthRequest = 25.0,
                HeightRequest = 25.0,
                Margin = new Thickness(5.0, 10.0, 0.0, 5.0)
            };
            // The check mark shows only while the item's is_selected is true, so the 30-wide first
            // column stays empty for unselected rows.
            selected_image.SetBinding(VisualElement.IsVisibleProperty, "is_selected");
            Grid.SetRow(selected_image, 0);
            Grid.SetColumn(selected_image, 0);

            // Pause / resume state
            var pauseresume_image = new Image
            {
                StyleId = "pauseresume_image",
                Margin = new Thickness(0.0, 0.0, 0.0, 0.0),
                HeightRequest = 55.0,
                WidthRequest = 55.0
            };
            // Opacity and icon both come from the item, so one image can show either pause or
            // resume and can be dimmed.
            pauseresume_image.SetBinding(VisualElement.OpacityProperty, "opacity");
            pauseresume_image.SetBinding(Image.SourceProperty, "pauseresume_image_source");
            Grid.SetRow(pauseresume_image, 0);
            Grid.SetColumn(pauseresume_image, 1);

            // Signal strength
            var signal_image = new Image
            {
                StyleId = "signal_image",
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.End,
                HeightRequest = 14.0,
                WidthRequest = 20.0,
                Aspect = Aspect.Fill,
                Margin = new Thickness(1.0)
            };
            signal_image.SetBinding(Image.SourceProperty, "signal_image_source");
            Grid.SetRow(signal_image, 0);
            // This shares column 1 with pauseresume_image, and children in the same cell overlap.
            // The Start and End options pin the 20x14 signal icon to the top-right corner of that
            // 55-wide column, over the larger icon.
            Grid.SetColumn(signal_image, 1);

            // Text lines
            var line1_label = new CustomLabel
            {
                HeightRequest = 24.0,
                FontSize = 18.0,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                MaxLines = 1,
                TextColor = Color.Black,
                Padding = new Thickness(0.0),
                Margin = new Thickness(0.0)
            };
            line1_label.SetBinding(Label.TextProperty, "line1_text");

            var line2_label = new CustomLabel
            {
                HeightRequest = 24.0,
                FontSize = 18.0,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                MaxLines = 1,
                Padding = new Thickness(0.0),
                Margin = new Thickness(0.0)
            };
            line2_label.SetBinding(Label.TextProperty, "line2_text");
            // Only the second line takes its color from the item; the first line stays black.
            line2_label.SetBinding(Label.TextColorProperty, "line2_text_color");

            var text_stack = new StackLayout
            {
                Padding = new Thickness(2.0),
                Orientation = StackOrientation.Vertical
            };
            text_stack.Children.Add(line1_label);
            text_stack.Children.Add(line2_label);
            Grid.SetRow(text_stack, 0);
            // Column 2 is the star column, so the text gets the width left over. For example, a
            // 300-wide content grid has 30+55+45 = 130 in fixed columns and 3 gaps of 5, which
            // leaves 155 for the text.
            Grid.SetColumn(text_stack, 2);

            // Fuel gauge
            var fuelgauge_image = new Image
            {
                StyleId = "fuelgauge_image",
                HeightRequest = 14.0,
                WidthRequest = 65.0,
                Aspect = Aspect.AspectFit
            };
            fuelgauge_image.SetBinding(Image.SourceProperty, "fuel_image_source");

            var fuelgauge_label = new Label
            {
                StyleId = "fuelgauge_label",
                Padding = new Thickness(5.0, 0.0, 0.0, 0.0),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                TextColor = Color.DarkRed
            };
            fuelgauge_label.SetBinding(Label.TextProperty, "fuel_text");

            var fuel_grid = new Grid
            {
                Margin = new Thickness(0.0, 0.5, 0.0, 0.5),
                HorizontalOptions = LayoutOptions.End,
                MinimumWidthRequest = 50.0
            };
            fuel_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            // Neither child has a row or column set, so both sit in cell 0,0. The label is added
            // later, so it is drawn over the gauge image.
            fuel_grid.Children.Add(fuelgauge_image);
            fuel_grid.Children.Add(fuelgauge_label);
            Grid.SetRow(fuel_grid, 0);
            Grid.SetColumn(fuel_grid, 3);

            // Item content grid
            var content_grid = new Grid
            {
                RowSpacing = 5.0,
                ColumnSpacing = 5.0,
                Margin = new Thickness(0.0),
                Padding = new Thickness(0.0),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            content_grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            content_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30.0) });
            content_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55.0) });
            content_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            content_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45.0) });
            content_grid.Children.Add(selected_image);
            content_grid.Children.Add(pauseresume_image);
            content_grid.Children.Add(signal_image);
            content_grid.Children.Add(text_stack);
            content_grid.Children.Add(fuel_grid);
            Grid.SetRow(content_grid, 0);
            // With no background of its own, the content grid spans both outer columns and lets
            // left_frame show behind it across the left column.
            Grid.SetColumnSpan(content_grid, 2);

            // Outer grid with bound column widths
            var left_column = new ColumnDefinition();
            // The width is the item's left_column_width, turned into a GridLength by the
            // converter. Together with the right column, it sets how much of the row the green
            // frame covers.
            left_column.SetBinding(ColumnDefinition.WidthProperty, new Binding("left_column_width", converter: grid_length_converter));

            var right_column = new ColumnDefinition();
            right_column.SetBinding(ColumnDefinition.WidthProperty, new Binding("right_column_width", converter: grid_length_converter));

            var left_frame = new Frame
            {
                BackgroundColor = Color.Green
            };
            Grid.SetRow(left_frame, 0);
            Grid.SetColumn(left_frame, 0);

            var outer_grid = new Grid
            {
                RowSpacing = 5.0,
                ColumnSpacing = 0.0,
                Margin = new Thickness(0.0),
                Padding = new Thickness(0.0),
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            outer_grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            outer_grid.ColumnDefinitions.Add(left_column);
            outer_grid.ColumnDefinitions.Add(right_column);
            // left_frame is added before content_grid so that it is drawn beneath it.
            outer_grid.Children.Add(left_frame);
            outer_grid.Children.Add(content_grid);

            // Frames
            var inner_frame = new Frame
            {
                CornerRadius = 5.0f,
                Margin = new Thickness(0.0),
                Padding = new Thickness(0.0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = outer_grid
            };

            var outer_frame = new Frame
            {
                CornerRadius = 5.0f,
                Padding = new Thickness(7.0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = inner_frame
            };
            // The outer frame's 7-unit padding leaves a border of the item's accent_color showing
            // around the rounded inner frame.
            outer_frame.SetBinding(VisualElement.BackgroundColorProperty, "accent_color");

            var item_stack = new StackLayout
            {
                Padding = new Thickness(0.0, 0.0, 0.0, 0.0)
            };
            item_stack.Children.Add(outer_frame);

            // The StackLayout holding the frames is the root view that the DataTemplate produces
            // for each row.
            return item_stack;
        }
    }
}
