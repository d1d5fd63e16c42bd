/*
 * Loads Xamarin.Forms Image content through Picasso when the source is a URI, showing a loading
 * placeholder and an error drawable, and defers to the base renderer for other sources.
 * TryUpdateBitmap cancels any pending Picasso request for the native view before starting a new
 * one. LoadBitmapAsync runs the same load under an async lock. It pairs each request with a fresh
 * cancellation token source, so starting a newer load cancels the older request's token and,
 * through its callback, the queued Picasso request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using AndroidX.Core.Text;
using Podcasts.AsyncHelpers;
using Podcasts.Droid.Renderers;
using Podcasts.Helpers;
using Podcasts.Services;
using Square.Picasso;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Image), typeof(PicassoImageRenderer))]

namespace Podcasts.Droid.Renderers
{
public class PicassoImageRenderer : ImageRenderer
{
	private CancellationTokenSource _volumeCancellationTokenSource;
  private readonly AsyncLock _LoadBitmapAsyncLock = new AsyncLock();
  /// <summary>
  /// Handle-based constructor: the handle and ownership arguments are ignored and the renderer is
  /// rebuilt on the application context.
  /// </summary>
  public PicassoImageRenderer(IntPtr a, Android.Runtime.JniHandleOwnership b) : this(Application.Context)
  {
    
  }
	public PicassoImageRenderer(Context context) : base(context)
	{
			
	}

  protected override Task TryUpdateBitmap(Image previous = null)
  {
    if (Element.Source is UriImageSource source)
    {
      // Cancelling first stops an older request for the same view from finishing later and
      // overwriting the new image.
      Picasso.Get().CancelRequest(Control);
      // Fit scales to the view's bounds and CenterInside keeps the aspect ratio, so the whole
      // image stays visible.
      Picasso.Get().Load(source.Uri.ToString()).Placeholder(Resource.Drawable.loadicon).Fit().CenterInside().Error(Resource.Drawable.podcast_ghost_06).Into(Control);
      return Task.CompletedTask;
    }

    return base.TryUpdateBitmap(previous);
  }

  protected async Task LoadBitmapAsync()
  {
    if (Element == null || Control == null)
      return;

    // The previous token is cancelled and replaced under a monitor lock before waiting, so a
    // waiting call still cancels the load in progress.
    lock (this)
    {
      _volumeCancellationTokenSource?.Cancel();
      _volumeCancellationTokenSource = new CancellationTokenSource();
    }

    // Serialises loads. ConfigureAwait(false) lets the code after the wait run off the UI thread.
    using (await _LoadBitmapAsyncLock.LockAsync()
       .ConfigureAwait(continueOnCapturedContext: false))
    {
      //Cancel the request queued in Picasso by the previous call
      _volumeCancellationTokenSource?.Cancel();

      //Create new (empty) cancellation token - one time use per request
      var cancellationTokenSource = _volumeCancellationTokenSource = new CancellationTokenSource();

      var image = Element?.Source;
      string imageSource = null;

      if (image is UriImageSource uriImageSource)
      {
        // OriginalString passes the URI text exactly as it was given, without normalisation.
        imageSource = uriImageSource.Uri.OriginalString;
      }

      // If !empty, queue it up
      if (!string.IsNullOrEmpty(imageSource))
      {

          //Local variable instead of working with the class shared ref
        Picasso picasso = Picasso.Get();
        //Register cancellation callback
        cancellationTokenSource.Token.Register(() =>
        {
          // Exceptions from cancelling are swallowed, since the callback runs whenever the token
          // is cancelled, whatever the view's state.
          try
          {
            picasso.CancelRequest(Control);
          }
          catch
          {
            // ignored
          }
        });
        picasso
          .Load(imageSource)
          .Placeholder(Resource.Drawable.loadicon)
          .Fit()
          .CenterInside()
          .Error(Resource.Drawable.podcast_ghost_06)
          .Into(Control, () =>
          {

          }, _ =>
          {

          });
      }
    }
  }
}
}
