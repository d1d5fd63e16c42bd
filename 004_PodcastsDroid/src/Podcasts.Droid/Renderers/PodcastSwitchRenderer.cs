/*
 * Colours the thumb and track of every Xamarin.Forms Switch. A checked switch uses the theme's
 * main colour, and an unchecked one uses greys picked by the selected theme. Colours are
 * recomputed after each element change and each property change, so toggling updates them.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Google.Android.Material.Snackbar;
using Podcasts.Droid.Renderers;
using Podcasts.Infra;
using Podcasts.Services;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;
using FrameLayout = Android.Widget.FrameLayout;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(Switch), typeof(PodcastSwitchRenderer))]

namespace Podcasts.Droid.Renderers
{
public class PodcastSwitchRenderer : SwitchRenderer
{
  private static readonly Color lightGreyColor = new Color(235, 235, 235);
  private static readonly Color greyColor = new Color(215, 218, 220);
  private static readonly Color darkGreyColor = new Color(150, 150, 150);
  /// <summary>
  /// Static readonly, so the main colour is captured once at type initialisation. Later changes to
  /// it do not reach existing switches.
  /// </summary>
  private static readonly Color onColor = ThemeHelper.MainColor.ToAndroid();

  public PodcastSwitchRenderer(Context context) : base(context)
  {
    
  }

  protected override void OnElementChanged(ElementChangedEventArgs<Switch> e)
  {
	  base.OnElementChanged(e);
		SetColorToThumb();
  }

  private void SetColorToThumb()
  {
	  if (Control == null)
	  {
		  return;
	  }

    // Unchecked under the Light theme gives thumb (215,218,220) and track (235,235,235). Under any
    // other theme both use (150,150,150).
    Color color = Control.Checked ? onColor : ThemeHelper.SelectedTheme == AvailableTheme.Light ? greyColor : darkGreyColor;
    Color trackColor = Control.Checked ? onColor : ThemeHelper.SelectedTheme == AvailableTheme.Light ? lightGreyColor : darkGreyColor;
		// API 29 and above use BlendModeColorFilter. Older versions use the PorterDuff mode
		// overload.
		if ((int) Build.VERSION.SdkInt >= 29)
		{
			Control.ThumbDrawable?.SetColorFilter(new BlendModeColorFilter(color, BlendMode.SrcAtop));
			Control.TrackDrawable?.SetColorFilter(new BlendModeColorFilter(trackColor, BlendMode.SrcAtop));
		}
		else
		{
      Control.ThumbDrawable?.SetColorFilter(color, PorterDuff.Mode.SrcAtop);
      Control.TrackDrawable?.SetColorFilter(trackColor, PorterDuff.Mode.SrcAtop);
		}
  }

  protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    base.OnElementPropertyChanged(sender, e);
    SetColorToThumb();
  }
}
}
