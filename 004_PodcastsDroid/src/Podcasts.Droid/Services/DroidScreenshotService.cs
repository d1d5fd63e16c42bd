/*
 * Renders a view to PNG bytes by drawing its underlying Android view onto an ARGB bitmap of the
 * same pixel size, then compressing it.
 */
using System.IO;
using Android.Graphics;
using Podcasts.Services;

namespace Podcasts.Droid.Services
{
    public class DroidScreenshotService : IScreenshotService
    {
        public byte[] GetForView(View view)
        {
            global::Android.Views.View realView = (global::Android.Views.View)view.Handler.PlatformView;
            // Uses the view's current laid-out size; a view not yet measured has zero width or
            // height, and Android rejects such a bitmap.
            using (var bitmap = Bitmap.CreateBitmap(realView.Width, realView.Height, Bitmap.Config.Argb8888))
            {
                using (var canvas = new Canvas(bitmap))
                {
                    realView.Draw(canvas);
                    using (var stream = new MemoryStream())
                    {
                        // PNG is lossless, so the quality value 90 has no effect on the output.
                        bitmap.Compress(Bitmap.CompressFormat.Png, 90, stream);
                        return stream.ToArray();
                    }
                }
            }
        }
    }
}
