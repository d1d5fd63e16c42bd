/*
 * Applies a MaxLinesEffect's line limit to the native TextView and adds an end ellipsis. It
 * reapplies the limit when the element's renderer changes, so a new native view also gets it.
 */
using Android.Widget;

using Podcasts.Effects;

using System.ComponentModel;

using Xamarin.Forms.Platform.Android;

namespace Podcasts.Droid.Effects
{
    public class MaxLinesDroidEffect : PlatformEffect
    {
        protected override void OnElementPropertyChanged(PropertyChangedEventArgs args)
        {
            base.OnElementPropertyChanged(args);
            // A new renderer can bring a new native control, so the setup is repeated against it.
            if ((args.PropertyName == "Renderer"))
            {
                OnAttached();
            }
        }

        protected override void OnAttached()
        {
            var nativeTextView = Control as TextView;
            if (nativeTextView == null)
            {
                return;
            }

            // get the Xamarin.Forms max lines effect object
            var maxLinesEffect = MaxLinesEffect.GetMe(Element);
            if (maxLinesEffect == null)
            {
                return;
            }

            // Checked after the lookups so that a call from the property handler before attachment
            // makes no change to the view.
            if (!IsAttached)
            {
                return;
            }
            nativeTextView.SetMaxLines(maxLinesEffect.MaxLines);
            nativeTextView.Ellipsize = global::Android.Text.TextUtils.TruncateAt.End;
        }

        protected override void OnDetached()
        {
            // nothging to detached
        }
    }
}
