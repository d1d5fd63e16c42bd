/*
 * Turns touches on a SwipeWrapper into swipe, tap and long-press handling. Every touch is
 * forwarded to the ripple child's renderer and to a gesture detector, whose single-tap and
 * long-press callbacks raise events on the element. While the element is swiping, the first down
 * or move asks parents not to intercept and consumes the event. Up completes the swipe and
 * releases that request. The ripple view's own touch handling is switched off whenever it is set,
 * so it gets touches only through this forwarding.
 */
using System;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Systems;
using Android.Views;
using AndroidX.Core.View;
using Podcasts.Droid.Renderers;
using Podcasts.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Application = Android.App.Application;
using Color = Android.Graphics.Color;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(SwipeWrapper), typeof(SwipeWrapperRenderer))]

namespace Podcasts.Droid.Renderers
{
public class SwipeWrapperRenderer : ViewRenderer<SwipeWrapper, View>, GestureDetector.IOnGestureListener
{
  private readonly GestureDetectorCompat _gestDetectCompat;

  /// <summary>
  /// Ensures the intercept request is made once per gesture. It is cleared on Up.
  /// </summary>
  private bool _disallowed;
  public SwipeWrapperRenderer(Context context) : base(context)
  {
    _gestDetectCompat = new GestureDetectorCompat(Application.Context, this);
  }

  protected override void OnElementChanged(ElementChangedEventArgs<SwipeWrapper> e)
  {
    base.OnElementChanged(e);
    // Both the outgoing and incoming ripple views get touch disabled.
    if (e.OldElement?.RippleContentView != null)
    {
      e.OldElement.RippleContentView.DisableTouch = true;
    }
    if (e.NewElement?.RippleContentView != null)
    {
      e.NewElement.RippleContentView.DisableTouch = true;
    }
  }

  protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    base.OnElementPropertyChanged(sender, e);
    // A replaced ripple view also needs touch disabled.
    if (e.PropertyName == "RippleContentView")
    {
      if (Element?.RippleContentView != null)
      {
        Element.RippleContentView.DisableTouch = true;
      }
    }
  }

  public override bool OnTouchEvent(MotionEvent e)
  {
    var rippleView = Xamarin.Forms.Platform.Android.Platform.GetRenderer(Element.RippleContentView);
    (rippleView as RippleContentViewDroidRenderer)?.OnTouchEvent(e);

    this._gestDetectCompat.OnTouchEvent(e);
    switch (e.Action)
    {
      case MotionEventActions.Down:
      case MotionEventActions.Move:
        // Returning true here skips the base handler, so the event is consumed.
        if (Element.IsSwiping && !_disallowed)
        {
          RequestDisallowInterceptTouchEvent(true);
          _disallowed = true;
          return true;
        }
        // When not swiping, the ripple renderer is flagged as swiping for this down or move.
        if (rippleView != null)
        {
          ((RippleContentViewDroidRenderer)rippleView).IsSwiping = true;
        }
        break;
      // Up ends every gesture: the swipe completes, parents may intercept again, and the ripple
      // flag resets.
      case MotionEventActions.Up:
        Element.CompleteSwipe();
        RequestDisallowInterceptTouchEvent(false);
        _disallowed = false;
        if (rippleView != null)
        {
          ((RippleContentViewDroidRenderer)rippleView).IsSwiping = false;
        }
        break;
    }
    return base.OnTouchEvent(e);
  }

  public bool OnDown(MotionEvent e)
  {
    return true;
  }

  /// <summary>
  /// Fling and scroll report handled but do nothing. Swipe movement is tracked through the
  /// element's IsSwiping instead.
  /// </summary>
  public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
  {
    return true;
  }

  public void OnLongPress(MotionEvent e)
  {
    Element.RaiseLongPressed(Element);
  }

  public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
  {
    return true;
  }

  public void OnShowPress(MotionEvent e)
  {
  }

  public bool OnSingleTapUp(MotionEvent e)
  {
    // Tap is raised on single tap up, so a press that turns into a long press raises only
    // LongPressed.
    Element.RaiseTapped();
    return true;
  }
}
}
