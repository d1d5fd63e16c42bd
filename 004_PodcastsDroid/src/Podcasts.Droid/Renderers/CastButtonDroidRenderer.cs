/*
 * Renders the shared CastButton as an Android MediaRouteButton whose route icon comes from the
 * dark media router theme, tinted with the app's primary colour. On first attachment it builds the
 * button and links it to the Cast framework only when Google Play services report success. It then
 * installs the button as the native control. Any exception during this setup is passed to the
 * resolved cast service as NotSupported instead of propagating.
 */
using AndroidX.Core.Content;
using AndroidX.Core.Graphics.Drawable;
using AndroidX.MediaRouter.App;
using Android.Gms.Cast.Framework;
using Microsoft.Maui.Controls.Compatibility.Platform.Android;
using Podcasts.Controls;
using Podcasts.Droid.Renderers;
using Resource = Podcasts.Droid.Resource;

[assembly: Microsoft.Maui.Controls.Compatibility.ExportRenderer(typeof(CastButton), typeof(CastButtonDroidRenderer))]

namespace Podcasts.Droid.Renderers
{
public class CastButtonDroidRenderer : Microsoft.Maui.Controls.Compatibility.Platform.Android.ViewRenderer<CastButton, MediaRouteButton>
{
	public CastButtonDroidRenderer(Android.Content.Context c) : base(c)
	{

	}

  protected override void OnElementChanged(ElementChangedEventArgs<Podcasts.Controls.CastButton> e)
  {
    base.OnElementChanged(e);
    // Build only on first attachment with a live element, so re-targeting an existing renderer
    // never creates a second button.
    if (e.OldElement != null || Element == null)
			return;

    try
    {
      var button = new MediaRouteButton(Context);
			button.SetMinimumHeight(100);

			var darkStyle = new Android.Views.ContextThemeWrapper(Context, Resource.Style.MediaRouter_Theme_Dark);

		  Android.Graphics.Drawables.Drawable buttonDrawable = null;
		  var attributes = darkStyle.ObtainStyledAttributes(null, Resource.Styleable.MediaRouteButton, Resource.Attribute.mediaRouteButtonStyle, 0);
		  // Mutate gives this button its own drawable state, so tinting does not recolour other
		  // users of the same themed drawable.
		  buttonDrawable = DrawableCompat.Wrap(attributes.GetDrawable(Resource.Styleable.MediaRouteButton_externalRouteEnabledDrawable)).Mutate();
		  // The styled attribute array is recycled only after the drawable has been read from it.
		  attributes.Recycle();
		  var color = ContextCompat.GetColor(Context, Resource.Color.primaryColor);
		  DrawableCompat.SetTintMode(buttonDrawable, Android.Graphics.PorterDuff.Mode.SrcAtop);
		  DrawableCompat.SetTint(buttonDrawable, color);
		  button.SetRemoteIndicatorDrawable(buttonDrawable);

				// Without Play services the button is still installed as the native control, but
				// it is not wired to any cast session.
				if (Android.Gms.Common.GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(Context)
				                    == Android.Gms.Common.ConnectionResult.Success)
				{
					CastButtonFactory.SetUpMediaRouteButton(Context, button);
				}

      SetNativeControl(button);
		}
    catch (System.Exception)
    {
	    Helpers.ServiceLocator.Resolve<Podcasts.Services.ICastService>().NotSupported();
    }
  }
}
}
