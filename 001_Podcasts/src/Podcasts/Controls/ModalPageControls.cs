namespace Podcasts.Controls
{
    /// <summary>
    /// The bar at the top of a modal page: its close icon raises CloseIconTapped
    /// </summary>
    public class AppTitleBar : ContentView
    {
        /// <summary>
        /// Starts false with the icon hidden; propertyChanged runs only on a change, so the icon's
        /// initial IsVisible must match this default.
        /// </summary>
        public static readonly BindableProperty IsOnModalPageProperty = BindableProperty.Create(nameof(IsOnModalPage), typeof(bool), typeof(AppTitleBar), false,
            propertyChanged: (bindable, _, newValue) => ((AppTitleBar)bindable)._closeIcon.IsVisible = (bool)newValue);

        /// <summary>
        /// Hidden until IsOnModalPage becomes true.
        /// </summary>
        private readonly FALabel _closeIcon = new FALabel { Text = "\uf00d", TextColor = Colors.White, FontSize = 22, Margin = new Thickness(10), HorizontalOptions = LayoutOptions.End, IsVisible = false };

        public AppTitleBar()
        {
            var tap = new TapGestureRecognizer();
            // Raised with the bar as sender, not the label; nothing happens when no handler is
            // attached.
            tap.Tapped += (_, e) => CloseIconTapped?.Invoke(this, e);
            _closeIcon.GestureRecognizers.Add(tap);
            Content = _closeIcon;
        }

        public bool IsOnModalPage
        {
            get => (bool)GetValue(IsOnModalPageProperty);
            set => SetValue(IsOnModalPageProperty, value);
        }

        public event EventHandler CloseIconTapped;
    }

    /// <summary>
    /// An icon in a rounded frame
    /// </summary>
    public class IconControl : ContentView
    {
        /// <summary>
        /// Each change is pushed into the inner Image; the default null leaves it without a source.
        /// </summary>
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(IconControl), null,
            propertyChanged: (bindable, _, newValue) => ((IconControl)bindable)._image.Source = (ImageSource)newValue);

        private readonly Image _image = new Image();

        public IconControl()
        {
            Content = _image;
        }

        public ImageSource Source
        {
            get => (ImageSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        /// <summary>
        /// CornerRadius, IconSource and ColorNumber are plain CLR properties, so they cannot be
        /// targets of a binding.
        /// </summary>
        public double CornerRadius { get; set; }

        /// <summary>
        /// The color of the icon's variant ("white", ...)
        /// </summary>
        public string IconSource { get; set; }

        public int ColorNumber { get; set; }
    }

    /// <summary>
    /// The shadow under the header of a page
    /// </summary>
    public class ShadowControl : BoxView
    {
        public ShadowControl()
        {
            HeightRequest = 4;
            VerticalOptions = LayoutOptions.End;
            // Black at 15% opacity.
            Color = new Color(0, 0, 0, 0.15f);
        }
    }

    /// <summary>
    /// What a list shows when it has nothing: an icon, a title and a description
    /// </summary>
    public class EmptyCollectionControl : ContentView
    {
        /// <summary>
        /// Each property copies its new value into the matching child view; setting null clears
        /// that text or image.
        /// </summary>
        public static readonly BindableProperty TextTitleProperty = BindableProperty.Create(nameof(TextTitle), typeof(string), typeof(EmptyCollectionControl), null,
            propertyChanged: (bindable, _, newValue) => ((EmptyCollectionControl)bindable)._title.Text = (string)newValue);
        public static readonly BindableProperty TextDescriptionProperty = BindableProperty.Create(nameof(TextDescription), typeof(string), typeof(EmptyCollectionControl), null,
            propertyChanged: (bindable, _, newValue) => ((EmptyCollectionControl)bindable)._description.Text = (string)newValue);
        public static readonly BindableProperty IconInfoProperty = BindableProperty.Create(nameof(IconInfo), typeof(ImageSource), typeof(EmptyCollectionControl), null,
            propertyChanged: (bindable, _, newValue) => ((EmptyCollectionControl)bindable)._icon.Source = (ImageSource)newValue);

        private readonly Image _icon = new Image { HeightRequest = 64, HorizontalOptions = LayoutOptions.Center };
        private readonly Label _title = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center };
        private readonly Label _description = new Label { FontSize = 14, HorizontalTextAlignment = TextAlignment.Center };

        /// <summary>
        /// Icon, title and description are stacked in that order, 10 units apart.
        /// </summary>
        public EmptyCollectionControl()
        {
            Content = new VerticalStackLayout { Padding = new Thickness(20), Spacing = 10, Children = { _icon, _title, _description } };
        }

        public string TextTitle
        {
            get => (string)GetValue(TextTitleProperty);
            set => SetValue(TextTitleProperty, value);
        }

        public string TextDescription
        {
            get => (string)GetValue(TextDescriptionProperty);
            set => SetValue(TextDescriptionProperty, value);
        }

        public ImageSource IconInfo
        {
            get => (ImageSource)GetValue(IconInfoProperty);
            set => SetValue(IconInfoProperty, value);
        }
    }

    /// <summary>
    /// A box with rounded corners around its content
    /// </summary>
    public class RoundedBoxView : ContentView
    {
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(double), typeof(RoundedBoxView), 0d);

        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
    }
}
