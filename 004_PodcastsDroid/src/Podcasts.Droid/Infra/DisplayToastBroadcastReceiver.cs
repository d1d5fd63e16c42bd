/*
 * Posts the Notification carried in the intent's "Notification" extra, using the "NotificationId"
 * extra as its id (0 if absent). It runs in the separate ":remote" process.
 */
using Android.App;
using Android.Content;

namespace Podcasts.Droid.Infra
{

    [BroadcastReceiver(Process = ":remote", Name = "com.lorvavex.podcasts.BroadcastReceivers.DisplayToastBroadcastReceiver")]
    public class DisplayToastBroadcastReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            // Get notification manager from context
            var notificationManager = (NotificationManager?)context.GetSystemService(Context.NotificationService);

            var alarmNotification = (Notification?)intent.GetParcelableExtra("Notification");

            var alarmNotificationId = intent.GetIntExtra("NotificationId", 0);
            notificationManager!.Notify(alarmNotificationId, alarmNotification);
        }
    }
}
