/*
 * Declares a view with a bindable IsAdVisible flag, default false, which the placeholder grid
 * binds to when deciding whether to show its placeholder.
 */
using Microsoft.Maui.Controls;

namespace Podcasts.Controls
{
    public class AdControl : View, IAdControl {
	    public static readonly BindableProperty IsAdVisibleProperty = BindableProperty.Create(nameof(IsAdVisible), typeof(bool), typeof(AdControl), default(bool));

	    public bool IsAdVisible {
		    get => (bool) GetValue(IsAdVisibleProperty);
		    set => SetValue(IsAdVisibleProperty, value);
	    }
    }
}
