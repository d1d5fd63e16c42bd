/*
 * A list row view that turns left and right swipes into action events and taps into a Tapped
 * event, each carrying the row's BindingContext. The constructor registers one swipe recognizer
 * per direction plus a tap recognizer. Each swipe sets IsSwiping, raises SwipeStarted, then at
 * most one action event, and clears IsSwiping before returning. Long presses are not detected here
 * and fire only through RaiseLongPressed.
 */
using Microsoft.Maui;

namespace Podcasts.Controls;

/// <summary>
/// Carries the direction of the recognized swipe and is sent before any action event.
/// </summary>
public class SwipeWrapperStartedEventArgs : EventArgs
{
    public SwipeDirection Direction { get; set; }
}

/// <summary>
/// A row of a list: swiping it to the right triggers its left action, to the left its right action;
/// an option button (OptionActionContent) stands over its content; it raises Tapped and LongPressed
/// </summary>
public class SwipeWrapper : ContentView
{
    public static readonly BindableProperty LeftActionIconProperty = BindableProperty.Create(nameof(LeftActionIcon), typeof(ImageSource), typeof(SwipeWrapper));
    public static readonly BindableProperty RightActionIconProperty = BindableProperty.Create(nameof(RightActionIcon), typeof(ImageSource), typeof(SwipeWrapper));
    /// <summary>
    /// Both actions start enabled; a disabled side still raises SwipeStarted but no action event.
    /// </summary>
    public static readonly BindableProperty LeftActionEnabledProperty = BindableProperty.Create(nameof(LeftActionEnabled), typeof(bool), typeof(SwipeWrapper), true);
    public static readonly BindableProperty RightActionEnabledProperty = BindableProperty.Create(nameof(RightActionEnabled), typeof(bool), typeof(SwipeWrapper), true);
    public static readonly BindableProperty SwipeItemLeftProperty = BindableProperty.Create(nameof(SwipeItemLeft), typeof(DataTemplate), typeof(SwipeWrapper));
    public static readonly BindableProperty SwipeItemRightProperty = BindableProperty.Create(nameof(SwipeItemRight), typeof(DataTemplate), typeof(SwipeWrapper));
    public static readonly BindableProperty RightActionColorProperty = BindableProperty.Create(nameof(RightActionColor), typeof(Color), typeof(SwipeWrapper));
    /// <summary>
    /// Registers the option view as a logical child of the wrapper; on replacement the old view is
    /// removed first, and a null old or new value is skipped.
    /// </summary>
    public static readonly BindableProperty OptionActionContentProperty = BindableProperty.Create(nameof(OptionActionContent), typeof(View), typeof(SwipeWrapper),
        propertyChanged: (bindable, oldValue, newValue) =>
        {
            var wrapper = (SwipeWrapper)bindable;
            if (oldValue is View oldView)
                wrapper.RemoveLogicalChild(oldView);
            if (newValue is View newView)
                wrapper.AddLogicalChild(newView);
        });

    public SwipeWrapper()
    {
        // Separate recognizers for left and right let each report its own direction to OnSwiped.
        foreach (var direction in new[] { SwipeDirection.Left, SwipeDirection.Right })
        {
            var swipe = new SwipeGestureRecognizer { Direction = direction };
            swipe.Swiped += (_, e) => OnSwiped(e.Direction);
            GestureRecognizers.Add(swipe);
        }

        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => RaiseTapped();
        GestureRecognizers.Add(tap);
    }

    public ImageSource LeftActionIcon { get => (ImageSource)GetValue(LeftActionIconProperty); set => SetValue(LeftActionIconProperty, value); }
    public ImageSource RightActionIcon { get => (ImageSource)GetValue(RightActionIconProperty); set => SetValue(RightActionIconProperty, value); }
    public bool LeftActionEnabled { get => (bool)GetValue(LeftActionEnabledProperty); set => SetValue(LeftActionEnabledProperty, value); }
    public bool RightActionEnabled { get => (bool)GetValue(RightActionEnabledProperty); set => SetValue(RightActionEnabledProperty, value); }
    public DataTemplate SwipeItemLeft { get => (DataTemplate)GetValue(SwipeItemLeftProperty); set => SetValue(SwipeItemLeftProperty, value); }
    public DataTemplate SwipeItemRight { get => (DataTemplate)GetValue(SwipeItemRightProperty); set => SetValue(SwipeItemRightProperty, value); }
    public Color RightActionColor { get => (Color)GetValue(RightActionColorProperty); set => SetValue(RightActionColorProperty, value); }
    public View OptionActionContent { get => (View)GetValue(OptionActionContentProperty); set => SetValue(OptionActionContentProperty, value); }

    /// <summary>
    /// The list the row is in (its scrolling stops while the row is swiped)
    /// </summary>
    public ListView ParentListView { get; set; }

    /// <summary>
    /// True only while OnSwiped runs its handlers synchronously, and false again once it returns
    /// normally.
    /// </summary>
    public bool IsSwiping { get; private set; }

    public event EventHandler<SwipeWrapperStartedEventArgs> SwipeStarted;
    /// <summary>
    /// The action and tap events pass the row's BindingContext as their argument, so handlers get
    /// the list item directly.
    /// </summary>
    public event EventHandler<object> LeftActionTriggered;
    public event EventHandler<object> RightActionTriggered;
    public event EventHandler<object> Tapped;
    public event EventHandler LongPressed;

    private void OnSwiped(SwipeDirection direction)
    {
        IsSwiping = true;
        SwipeStarted?.Invoke(this, new SwipeWrapperStartedEventArgs { Direction = direction });
        // Direction is the finger's movement, so a right swipe triggers the left action and a left
        // swipe the right one; for example, a right swipe with LeftActionEnabled false raises only
        // SwipeStarted.
        if (direction == SwipeDirection.Right && LeftActionEnabled)
        {
            LeftActionTriggered?.Invoke(this, BindingContext);
        }
        else if (direction == SwipeDirection.Left && RightActionEnabled)
        {
            RightActionTriggered?.Invoke(this, BindingContext);
        }

        // Resets IsSwiping whether or not an action fired.
        CompleteSwipe();
    }

    public void CompleteSwipe() => IsSwiping = false;

    public void RaiseTapped() => Tapped?.Invoke(this, BindingContext);

    /// <summary>
    /// Unlike the other events, LongPressed reports the caller's sender instead of this wrapper and
    /// passes no item.
    /// </summary>
    public void RaiseLongPressed(object sender) => LongPressed?.Invoke(sender, EventArgs.Empty);
}
