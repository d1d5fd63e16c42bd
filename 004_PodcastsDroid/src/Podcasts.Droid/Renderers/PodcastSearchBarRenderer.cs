/*
 * Tints the search bar's magnifier icon and the search plate background with the grey foreground
 * colour for the selected theme, after the base renderer has created the native SearchView. Each
 * part is located by its Android resource id inside its own try block, so failing to find or tint
 * one part does not stop the other.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Podcasts.Infra;

namespace Podcasts.Droid.Renderers
{
    public class PodcastSearchBarRenderer : SearchBarRenderer
    {
        public PodcastSearchBarRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            base.OnElementChanged(e);

            // The dark theme uses its own grey, and every other theme uses the default grey.
            var anyCoverColor = ThemeHelper.SelectedTheme == Podcasts.Services.AvailableTheme.Dark ? ThemeHelper.ForegroundGrayColor_DarkTheme : ThemeHelper.ForegroundGrayColor;
            int resourceId;

            try
            {
                var searchView = Control;
                // GetIdentifier returns 0 when the id is not found, which is why only positive ids
                // are used.
                resourceId = searchView.Resources.GetIdentifier("android:id/search_mag_icon", null, null);
                if (0 < resourceId)
                {
                    var img = searchView.FindViewById(resourceId);
                    (img as Android.Widget.ImageView).SetColorFilter(anyCoverColor.ToAndroid(), Android.Graphics.PorterDuff.Mode.SrcIn);
                }
            }
            catch
            {

            }

            try
            {
                resourceId = this.Resources.GetIdentifier("android:id/search_plate", null, null);
                if (0 < resourceId)
                {
                    var plate = Control.FindViewById(resourceId);
                    plate.Background.SetColorFilter(anyCoverColor.ToAndroid(), Android.Graphics.PorterDuff.Mode.SrcIn);
                }
            }
            catch
            {

            }
        }
    }
}
