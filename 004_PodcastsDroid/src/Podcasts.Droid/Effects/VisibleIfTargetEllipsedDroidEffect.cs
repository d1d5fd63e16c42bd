/*
 * Shows this effect's own view only when a separate target label's text would be cut off. The
 * target comes from VisibleIfTargetEllipsedEffectParameters.GetTarget and must carry a
 * MaxLinesEffect and render as a TextView. The measurement is posted to the target's message queue
 * so it runs after layout. It then sets both the native visibility and, for a Label, the Forms
 * IsVisible flag. Exceptions at either stage are recorded through ErrorManagementService instead
 * of propagating.
 */
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Podcasts.Effects;
using Podcasts.Services;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Podcasts.Droid.Effects
{
    public class VisibleIfTargetEllipsedDroidEffect : PlatformEffect
    {
        protected override void OnAttached()
        {
            try
            {
                if (Control is not global::Android.Views.View androidVisualElement)
                {
                    return;
                }

                // get the Xamarin.Forms visible-if-ellipsed effect object
                var visibleIfTargetEllipsedEffect = Element.Effects.OfType<VisibleIfTargetEllipsedEffect>().FirstOrDefault();
                if (visibleIfTargetEllipsedEffect == null)
                {
                    return;
                }

                var visibleIfTargetEllipsedEffectParameters = VisibleIfTargetEllipsedEffectParameters.GetTarget(Element);
                if (visibleIfTargetEllipsedEffectParameters == null)
                {
                    return;
                }

                // The line count used for measuring comes from the target's own MaxLinesEffect,
                // not from the element this effect is attached to.
                var maxLinesEffect = visibleIfTargetEllipsedEffectParameters.Effects.OfType<MaxLinesEffect>().FirstOrDefault();
                if (maxLinesEffect == null)
                {
                    return;
                }

                var nativeTextView = visibleIfTargetEllipsedEffectParameters.GetRenderer() as TextView;
                if (nativeTextView == null)
                {
                    return;
                }
                // mandatory to compute after rendering
                nativeTextView.Post(() =>
                {
                    try
                    {
                        // The effect may have been detached between posting and running, in which
                        // case visibility is left unchanged.
                        if (!IsAttached)
                        {
                            return;
                        }
                        var isEllipsed = false;
                        global::Android.Text.Layout layout;
                        try
                        {
                            layout = nativeTextView.Layout;
                        }
                        catch (ObjectDisposedException)
                        {
                            return;
                        }
                        if (layout != null)
                        {

                            // Available space is approximated as one line width times the line
                            // limit. For example, a 300 px wide layout with MaxLines 3 gives a 900
                            // px budget. Ellipsize returns shorter text when the full text does
                            // not fit in it.
                            var ellipsedValue = TextUtils.Ellipsize(nativeTextView.Text,
                                nativeTextView.Paint,
                                layout.Width * maxLinesEffect.MaxLines,
                                TextUtils.TruncateAt.End);

                            if (nativeTextView.Text.Length > ellipsedValue.Length)
                            {
                                isEllipsed = true;
                            }
                        }

                        // When there is no layout yet, isEllipsed stays false and the view is
                        // hidden.
                        androidVisualElement.Visibility = isEllipsed ? ViewStates.Visible : ViewStates.Gone;
                        if (this?.Element is Label targetElement &&
                        targetElement != null)
                        {
                            targetElement.IsVisible = isEllipsed;
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(VisibleIfTargetEllipsedDroidEffect), nameof(OnAttached));
                    }
                });
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(VisibleIfTargetEllipsedDroidEffect), "OnAttached ==> nativeTextView.Pos");
            }
        }

        protected override void OnDetached()
        {
            // nothging to detached
        }
    }
}
