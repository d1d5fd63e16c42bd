/*
 * Clicked and LongClicked fire only when something calls the public virtual RaiseClicked or
 * RaiseLongClicked, and both send empty event args.
 */
using Microsoft.Maui;

// ReSharper disable CheckNamespace
namespace Podcasts.Controls;

public class InteractiveRippleContentView : RippleContentView
{
    public event EventHandler<EventArgs> Clicked;
    public virtual void RaiseClicked()
        => Clicked?.Invoke(this, EventArgs.Empty);
    public event EventHandler<EventArgs> LongClicked;
    public virtual void RaiseLongClicked()
        => LongClicked?.Invoke(this, EventArgs.Empty);
}
