/*
 * Gives every Xamarin.Forms Label a FontAwesome typeface. The font is loaded from the app assets
 * once and shared by all renderer instances.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Podcasts.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Label = Xamarin.Forms.Label;

[assembly: ExportRenderer(typeof(Label), typeof(FaLabelRenderer))]

namespace Podcasts.Droid.Renderers
{
public class FaLabelRenderer : LabelRenderer
{
	/// <summary>
	/// Filled by the first renderer constructed, then reused by every later one.
	/// </summary>
	private static Typeface _typeface;

	public FaLabelRenderer(Context context) : base(context)
  {
    if (_typeface == null)
    { 
	    AssetManager assets = base.Context.Resources.Assets;
      _typeface = Typeface.CreateFromAsset(assets, "Fonts/FontAwesome.otf");
    }
  }

  protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
  {
	base.OnElementChanged(e); 

    // Only set on first attachment, when the native text view has just been created.
    if (e.OldElement == null)
      Control.Typeface = _typeface;
  }
}
}
