/*
 * Puts a grey colour filter over the native background of every Xamarin.Forms Entry. The filter is
 * reapplied after each element change and each property change.
 */
using Android.Content;
using Android.Graphics;
using Podcasts.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(Entry), typeof(DroidEntryRenderer))]

namespace Podcasts.Droid.Renderers
{
public class DroidEntryRenderer : EntryRenderer
{
  private static readonly Color DarkGreyColor = new Color(150, 150, 150);

  public DroidEntryRenderer(Context context) : base(context)
  {
  }

  protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
  {
	base.OnElementChanged(e);
	SetColorToThumb();
  }

  private void SetColorToThumb()
  {
	// Element events can arrive before a native control exists, so tinting is skipped until one
	// does.
	if (Control == null)
	{
	  return;
	}

	// Mutate limits the filter to this entry's background. SrcAtop keeps the drawable's alpha but
	// replaces its colour with the grey.
	EditText.Background?.Mutate().SetColorFilter(new PorterDuffColorFilter(DarkGreyColor, PorterDuff.Mode.SrcAtop));
  }

  protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
	base.OnElementPropertyChanged(sender, e);
	SetColorToThumb();
  }
}
}
