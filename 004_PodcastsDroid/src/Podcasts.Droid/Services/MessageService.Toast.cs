using System.Threading;
using Android.Widget;

namespace Podcasts.Droid.Services
{
	public partial class DroidMessageService
	{
		/// <summary>
		/// Shows an Android toast (the title, if any, on the line above the content); must run on the main thread.
		/// A toast whose token is already cancelled (a newer one replaced it) is not shown.
		/// </summary>
		private void DisplayToastInternal(string content, string title, bool longDisplay, bool center,
			CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			var text = string.IsNullOrEmpty(title) ? content : $"{title}\n{content}";
			var toast = Toast.MakeText(GetContext(), text, longDisplay ? ToastLength.Long : ToastLength.Short);
			toast.Show();
		}
	}
}
