/*
 * A platform effect that turns taps and long presses on the Android view behind a Forms element
 * into events on the element's LongPressedEffect. The view is the container when there is one,
 * otherwise the control. It is made clickable and long-clickable. Detaching removes both handlers
 * from the view chosen the same way.
 */
using Android.Views;

using Podcasts.Effects;

using System;
using System.Linq;

using Xamarin.Forms.Platform.Android;

namespace Podcasts.Droid.Effects
{
    public class LongPressedDroidEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            // Get the Android View corresponding to the Element that the effect is attached to
            var androidControl = Container ?? Control;
            if (androidControl == null)
            {
                return;
            }

            // get the Xamarin.Forms long pressed effect object
            var effect = Element.Effects.OfType<LongPressedEffect>().FirstOrDefault();
            // Nothing is wired when the element has no LongPressedEffect, so the handlers below
            // can assume one exists at the time they are added.
            if (effect == null)
            {
                return;
            }

            androidControl.LongClickable = true;
            androidControl.LongClick += Control_LongClick;
            androidControl.Clickable = true;
            androidControl.Click += Control_Click;
        }

        /// <summary>
        /// The effect is looked up again on each event rather than cached, so the first
        /// LongPressedEffect on the element at click time receives the event.
        /// </summary>
        private void Control_Click(object sender, EventArgs e)
        {
            var longPressedEffect = Element.Effects.OfType<LongPressedEffect>().FirstOrDefault();
            longPressedEffect.RaiseTapped(Element);
        }

        private void Control_LongClick(object sender, View.LongClickEventArgs e)
        {
            var longPressedEffect = Element.Effects.OfType<LongPressedEffect>().FirstOrDefault();
            longPressedEffect.RaiseLongPressed(Element);
        }

        protected override void OnDetached()
        {
            var androidControl = Container ?? Control;
            if (androidControl == null)
            {
                return;
            }
            androidControl.LongClick -= Control_LongClick;
            androidControl.Click -= Control_Click;
        }
    }
}
