/*
 * Custom Xamarin.Forms renderer that tints the native Android switch's thumb and track to match
 * its checked state and the selected app theme. The tint is applied once the native control exists
 * and again after every property change on the Forms switch, so toggling or other updates recolor
 * it.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using Podcasts.Infra;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Podcasts.Droid.Renderers
{
    public class CastSwitchRenderer : SwitchRenderer
    {
        public CastSwitchRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Switch> e)
        {
            base.OnElementChanged(e);
            SetColorToThumb();
        }
        static readonly Android.Graphics.Color lightGreyColor = new Android.Graphics.Color(235, 235, 235);
        static readonly Android.Graphics.Color greyColor = new Android.Graphics.Color(215, 218, 220);
        static readonly Android.Graphics.Color darkGreyColor = new Android.Graphics.Color(150, 150, 150);
        /// <summary>
        /// Computed once when the class is first used, so later changes to ThemeHelper.MainColor do
        /// not affect switches.
        /// </summary>
        static readonly Android.Graphics.Color onColor = ThemeHelper.MainColor.ToAndroid();

        private void SetColorToThumb()
        {
            // Control is null until the native switch has been created, so there is nothing to
            // tint yet.
            if (base.Control == null)
            {
                return;
            }

            // Checked uses the main color for both parts; unchecked in the Dark theme gives a grey
            // thumb on a lighter grey track, and in any other theme both are dark grey.
            var thumbColor = Control.Checked ? onColor : ThemeHelper.SelectedTheme == Podcasts.Services.AvailableTheme.Dark ? greyColor : darkGreyColor;
            var trackColor = Control.Checked ? onColor : ThemeHelper.SelectedTheme == Podcasts.Services.AvailableTheme.Dark ? lightGreyColor : darkGreyColor;

            // BlendModeColorFilter and BlendMode exist only from API level 29; earlier versions
            // use the PorterDuff overload, with the same SrcAtop effect.
            if ((int)Build.VERSION.SdkInt >= 29)
            {
                Control.ThumbDrawable.SetColorFilter(new BlendModeColorFilter(thumbColor, BlendMode.SrcAtop));
                Control.TrackDrawable.SetColorFilter(new BlendModeColorFilter(trackColor, BlendMode.SrcAtop));
            }
            else
            {
                Control.ThumbDrawable.SetColorFilter(thumbColor, PorterDuff.Mode.SrcAtop);
                Control.TrackDrawable.SetColorFilter(trackColor, PorterDuff.Mode.SrcAtop);
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            SetColorToThumb();
        }
    }
}
