using Podcasts.Helpers;
using Podcasts.Services;

namespace Podcasts
{
    public static class TaskUtilities
    {
        /// <summary>
        /// Runs a task nobody awaits: its exception is recorded instead of being lost
        /// </summary>
        public static async void FireAndForgetSafeAsync(this Task task, Action<Exception> onError = null)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                e.WriteLineIfDebuggerAttached();
                ErrorManagementService.RecordExceptionForAnalytic(e, nameof(TaskUtilities), nameof(FireAndForgetSafeAsync));
                onError?.Invoke(e);
            }
        }
    }
}
