/*
 * Builds in code the visual tree for one row of the mowers list: a 90-unit-high grid with an image
 * cell, a details cell and an action strip. Display values bind to the row's own item. Tap,
 * connect and configure commands bind through a relative source to the page's MowersViewModel, and
 * each passes the row item as its parameter. Named controls go into a name scope attached to the
 * row's root grid, and colours come from application resources chosen by light or dark theme.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FenroMex.Views
{
	public partial class MowersPage
	{
		private sealed partial class MowerRowTemplate
		{
			internal object LoadDataTemplate()
			{
				// Walks up the visual tree to the first ancestor whose BindingContext is a
				// MowersViewModel, so commands resolve on the page's view model while each row's
				// own context stays the list item.
				var viewModelSource = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(global::FenroMex.ViewModels.MowersViewModel));

				var rowGrid = new Grid();
				var nameScope = new NameScope();
				// Each call creates a fresh scope on its own root, so the names registered below
				// are unique per row and do not collide across repeated rows.
				NameScope.SetNameScope(rowGrid, nameScope);

				// The light-theme value comes first and the dark-theme value second: Secondary in
				// light, Accent in dark.
				rowGrid.SetOnAppTheme(VisualElement.BackgroundColorProperty, Resource("Secondary"), Resource("Accent"));
				rowGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(90) });
				// Two fixed 90-unit columns and a star column that takes the rest; on a
				// 400-unit-wide row the third column gets 220.
				rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
				rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
				rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

				var rowTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
				rowTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ItemTapped", source: viewModelSource));
				// The path "." binds the row's whole binding context, so the command receives the
				// tapped item itself.
				rowTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
				rowGrid.GestureRecognizers.Add(rowTap);

				var mowerImage = new Image
				{
					HeightRequest = 25,
					Margin = new Thickness(10, 10, 5, 10)
				};
				Grid.SetRow(mowerImage, 0);
				Grid.SetColumn(mowerImage, 0);
				mowerImage.SetBinding(Image.SourceProperty, new Binding("MowersPageImage"));
				var mowerImageTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
				mowerImageTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ImageTapped", source: viewModelSource));
				mowerImageTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
				mowerImage.GestureRecognizers.Add(mowerImageTap);
				rowGrid.Children.Add(mowerImage);

				var aboutImage = new Image
				{
					HorizontalOptions = LayoutOptions.End,
					VerticalOptions = LayoutOptions.Start,
					HeightRequest = 35,
					WidthRequest = 35
				};
				Grid.SetRow(aboutImage, 0);
				// Shares cell (0,0) with mowerImage and is added after it, so it draws on top,
				// pinned to the cell's top-right corner.
				Grid.SetColumn(aboutImage, 0);
				aboutImage.SetOnAppTheme<ImageSource>(Image.SourceProperty, "icon_about.png", "icon_about_white.png");
				var aboutImageTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
				// Bound to the same ImageTapped command as the mower image, so a tap on either
				// image has the same effect.
				aboutImageTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ImageTapped", source: viewModelSource));
				aboutImageTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
				aboutImage.GestureRecognizers.Add(aboutImageTap);
				rowGrid.Children.Add(aboutImage);

				var detailsStack = new StackLayout { Padding = new Thickness(0, 10, 0, 0) };
				Grid.SetRow(detailsStack, 0);
				Grid.SetColumn(detailsStack, 1);

				var detailsGrid = new Grid();
				detailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
				detailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
				detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
				// The labels below are added to detailsStack, not to detailsGrid, so the stack
				// places them in vertical order after this grid.
				detailsStack.Children.Add(detailsGrid);

				var serialLabel = new Label
				{
					Padding = new Thickness(0, 5, 0, 10),
					LineBreakMode = LineBreakMode.NoWrap,
					FontSize = 16
				};
				Grid.SetRow(serialLabel, 0);
				Grid.SetColumn(serialLabel, 0);
				serialLabel.SetBinding(Label.TextProperty, new Binding("MachineSerialNumber"));
				serialLabel.SetOnAppTheme(Label.TextColorProperty, Resource("Accent"), Resource("Secondary"));
				// A dynamic resource reference, so the label picks up a replaced ListItemTextStyle
				// entry at runtime.
				serialLabel.SetDynamicResource(VisualElement.StyleProperty, "ListItemTextStyle");
				detailsStack.Children.Add(serialLabel);

				var detailLabel = new Label
				{
					Text = "",
					LineBreakMode = LineBreakMode.NoWrap,
					FontSize = 13
				};
				Grid.SetRow(detailLabel, 1);
				Grid.SetColumn(detailLabel, 0);
				detailLabel.SetOnAppTheme(Label.TextColorProperty, Resource("Accent"), Resource("Secondary"));
				detailLabel.SetDynamicResource(VisualElement.StyleProperty, "ListItemDetailTextStyle");
				detailsStack.Children.Add(detailLabel);

				rowGrid.Children.Add(detailsStack);

				var actionsStack = new StackLayout
				{
					Margin = new Thickness(5),
					Orientation = StackOrientation.Horizontal,
					HorizontalOptions = LayoutOptions.End
				};
				Grid.SetRow(actionsStack, 0);
				Grid.SetColumn(actionsStack, 2);
				actionsStack.SetOnAppTheme(VisualElement.BackgroundColorProperty, Resource("Secondary"), Resource("Accent"));

				var labelInUse = new Label
				{
					Text = "In Use",
					Padding = new Thickness(15),
					VerticalOptions = LayoutOptions.CenterAndExpand,
					FontSize = 22
				};
				labelInUse.SetOnAppTheme(Label.TextColorProperty, Resource("Accent"), Resource("Secondary"));
				// Shown only while OtherUserConnected is true for this item.
				labelInUse.SetBinding(VisualElement.IsVisibleProperty, new Binding("OtherUserConnected"));
				Register(nameScope, "LabelInUse", labelInUse);
				actionsStack.Children.Add(labelInUse);

				var buttonConnect = new Button { Padding = new Thickness(5) };
				buttonConnect.SetBinding(Button.TextProperty, new Binding("ConnectButtonString"));
				// Visibility follows the item's Connected flag, while the button text comes from
				// ConnectButtonString.
				buttonConnect.SetBinding(VisualElement.IsVisibleProperty, new Binding("Connected"));
				buttonConnect.SetBinding(Button.CommandProperty, new Binding("ConnectPushed", source: viewModelSource));
				buttonConnect.SetBinding(Button.CommandParameterProperty, new Binding("."));
				Register(nameScope, "ButtonConnect", buttonConnect);
				actionsStack.Children.Add(buttonConnect);

				var buttonConfigure = new ImageButton
				{
					Padding = new Thickness(5),
					Source = "gear_white.png",
					BackgroundColor = Color.Red
				};
				// Visible only when the item's CanConfigure is true.
				buttonConfigure.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanConfigure"));
				buttonConfigure.SetBinding(ImageButton.CommandProperty, new Binding("ConfigurePushed", source: viewModelSource));
				buttonConfigure.SetBinding(ImageButton.CommandParameterProperty, new Binding("."));
				Register(nameScope, "ButtonConfigure", buttonConfigure);
				actionsStack.Children.Add(buttonConfigure);

				rowGrid.Children.Add(actionsStack);

				return rowGrid;
			}

			private static object Resource(string key)
			{
				// Read once when the row is built, so later changes to this entry do not reach
				// already-built controls, unlike the dynamic styles.
				return Application.Current.Resources[key];
			}

			private static void Register(INameScope nameScope, string name, Element element)
			{
				nameScope.RegisterName(name, element);
				// An existing StyleId is left as it is; only an unset one takes the registered
				// name.
				if (element.StyleId == null)
				{
					element.StyleId = name;
				}
			}
		}
	}
}
