/*
 * A tappable content view that shows a bindable Label and Icon and reports taps through its
 * ItemTapped event, which the XAML tap handler triggers.
 */
using Microsoft.Maui;

namespace Podcasts.Controls;

public partial class GenreButton : ContentView
{
    public static readonly BindableProperty LabelProperty =
        BindableProperty.Create(nameof(Label), typeof(string), typeof(GenreButton), string.Empty, BindingMode.TwoWay);

    public static readonly BindableProperty IconProperty =
        BindableProperty.Create(nameof(Icon), typeof(string), typeof(GenreButton), "\uF00D", BindingMode.TwoWay);

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public event EventHandler ItemTapped;
    protected virtual void RaiseItemTapped()
        => ItemTapped?.Invoke(this, EventArgs.Empty);

    public GenreButton()
    {
        InitializeComponent();
        // The view binds to itself so the XAML can bind straight to Label and Icon; without this,
        // bindings would resolve against whatever context the parent passes down.
        BindingContext = this;
    }

    private void Handle_GenreItemTapped(object sender, EventArgs e)
    {
        RaiseItemTapped();
    }
}
