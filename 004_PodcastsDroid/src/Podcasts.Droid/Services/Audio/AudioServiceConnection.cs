/*
 * Implements Android's service connection callbacks with empty bodies, so connecting or
 * disconnecting triggers no action.
 */
using Android.Content;
using Android.OS;

namespace Podcasts.Droid.Services.Audio
{
    public class AudioServiceConnection : Java.Lang.Object, IServiceConnection
    {
        public void OnServiceConnected(ComponentName name, IBinder service)
        {
        }

        public void OnServiceDisconnected(ComponentName name)
        {

        }
    }
}
