// Stand-in for Android.App.DownloadManager: really downloads the request's URL (HttpClient through
// AndroidClientHandler, so PODCASTS_HOSTS applies) into its destination file below the app's external files folder,
// waits for an allowed network (AndroidHost.Network), reports progress and status through Query/ICursor, can be
// cancelled with Remove, and when done (or failed) broadcasts ACTION_DOWNLOAD_COMPLETE with EXTRA_DOWNLOAD_ID.
// HTTP errors end in STATUS_FAILED with the HTTP code as reason.
using Android.Content;
using Android.Database;
using Android.StandIn;

namespace Android.App
{
    public enum DownloadStatus { Pending = 1, Running = 2, Paused = 4, Successful = 8, Failed = 16 }

    [Flags]
    public enum DownloadNetwork { Mobile = 1, Wifi = 2 }

    public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1, Hidden = 2 }

    public sealed class DownloadManager : Java.Lang.Object
    {
        public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE";
        public const string ExtraDownloadId = "extra_download_id";
        public const string ColumnId = "_id";
        public const string ColumnStatus = "status";
        public const string ColumnReason = "reason";
        public const string ColumnLocalUri = "local_uri";
        public const string ColumnUri = "uri";
        public const string ColumnTitle = "title";
        public const string ColumnBytesDownloadedSoFar = "bytes_so_far";
        public const string ColumnTotalSizeBytes = "total_size";

        public const int ErrorUnknown = 1000;
        public const int ErrorFileError = 1001;
        public const int ErrorUnhandledHttpCode = 1002;
        public const int ErrorHttpDataError = 1004;
        public const int ErrorTooManyRedirects = 1005;
        public const int ErrorInsufficientSpace = 1006;
        public const int ErrorDeviceNotFound = 1007;
        public const int ErrorCannotResume = 1008;
        public const int ErrorFileAlreadyExists = 1009;
        public const int PausedWaitingForNetwork = 2;
        public const int PausedQueuedForWifi = 3;
        public const int PausedUnknown = 4;

        static readonly string[] Columns = [ColumnId, ColumnStatus, ColumnReason, ColumnLocalUri, ColumnUri, ColumnTitle, ColumnBytesDownloadedSoFar, ColumnTotalSizeBytes];

        sealed class Row
        {
            public long Id;
            public string Url = "", Title = "", Path = "";
            public DownloadStatus Status = DownloadStatus.Pending;
            public int Reason;
            public long BytesSoFar, TotalSize = -1;
            public DownloadNetwork AllowedNetworks = DownloadNetwork.Mobile | DownloadNetwork.Wifi;
            public readonly CancellationTokenSource Cancel = new();
        }

        readonly Dictionary<long, Row> _rows = new();
        long _lastId;

        public long Enqueue(Request request)
        {
            // With no destination set, this stub throws. Android instead saves the download under
            // a generated file name in the shared download cache.
            if (request.Destination == null)
                throw new Java.Lang.Exception("IllegalStateException: no destination set (the stand-in supports SetDestinationInExternalFilesDir)");
            var row = new Row
            {
                Url = request.Uri.ToString(),
                Title = request.Title ?? "",
                Path = request.Destination,
                AllowedNetworks = request.AllowedNetworks,
            };
            lock (_rows)
            {
                row.Id = ++_lastId;
                _rows[row.Id] = row;
            }
            Task.Run(() => RunAsync(row));
            return row.Id;
        }

        public ICursor InvokeQuery(Query query)
        {
            lock (_rows)
            {
                var rows = _rows.Values
                    .Where(r => query.Ids == null || query.Ids.Contains(r.Id))
                    .OrderBy(r => r.Id)
                    .Select(r => new object?[]
                    {
                        r.Id, (int)r.Status, r.Reason,
                        r.Status == DownloadStatus.Successful ? "file://" + r.Path : null,
                        r.Url, r.Title, r.BytesSoFar, r.TotalSize,
                    })
                    .ToList();
                // The cursor carries only the eight columns listed in Columns. Android's cursor
                // has more, such as the media type and the last-modified timestamp.
                return new RowCursor(Columns, rows);
            }
        }

        // Cancels the downloads and deletes their files, finished or not.
        public int Remove(params long[] ids)
        {
            var removed = new List<Row>();
            lock (_rows)
            {
                foreach (var id in ids)
                    if (_rows.Remove(id, out var row))
                        removed.Add(row);
            }
            foreach (var row in removed)
            {
                row.Cancel.Cancel();
                TryDelete(row.Path);
            }
            return removed.Count;
        }

        internal void CancelAll() => Remove(_rows.Keys.ToArray());

        async Task RunAsync(Row row)
        {
            var ct = row.Cancel.Token;
            try
            {
                await Task.Delay(100, ct); // the system's download service takes the request up after Enqueue returned its id
                while (!NetworkAllows(row.AllowedNetworks))
                {
                    Set(row, DownloadStatus.Paused, AndroidHost.Network == NetworkKind.None ? PausedWaitingForNetwork : PausedQueuedForWifi);
                    await Task.Delay(300, ct);
                }
                Set(row, DownloadStatus.Running, 0);
                using var response = await MediaProbe.Http.GetAsync(row.Url, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode)
                {
                    Finish(row, DownloadStatus.Failed, (int)response.StatusCode);
                    return;
                }
                lock (_rows)
                    row.TotalSize = response.Content.Headers.ContentLength ?? -1;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(row.Path)!);
                await using (var input = await response.Content.ReadAsStreamAsync(ct))
                await using (var output = new FileStream(row.Path, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        lock (_rows)
                            row.BytesSoFar += read;
                    }
                }
                lock (_rows)
                    if (row.TotalSize < 0)
                        row.TotalSize = row.BytesSoFar;
                Finish(row, DownloadStatus.Successful, 0);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                TryDelete(row.Path);
            }
            catch (HttpRequestException)
            {
                Finish(row, DownloadStatus.Failed, ErrorHttpDataError);
            }
            catch (IOException)
            {
                Finish(row, DownloadStatus.Failed, ErrorFileError);
            }
        }

        static bool NetworkAllows(DownloadNetwork allowed) => AndroidHost.Network switch
        {
            NetworkKind.Wifi => allowed.HasFlag(DownloadNetwork.Wifi),
            NetworkKind.Mobile => allowed.HasFlag(DownloadNetwork.Mobile),
            _ => false,
        };

        void Set(Row row, DownloadStatus status, int reason)
        {
            lock (_rows)
            {
                row.Status = status;
                row.Reason = reason;
            }
        }

        void Finish(Row row, DownloadStatus status, int reason)
        {
            lock (_rows)
            {
                if (!_rows.ContainsKey(row.Id))
                    return;
                row.Status = status;
                row.Reason = reason;
            }
            if (status == DownloadStatus.Failed)
                TryDelete(row.Path);
            var intent = new Intent(ActionDownloadComplete).PutExtra(ExtraDownloadId, row.Id);
            AndroidHost.SendBroadcast(intent);
        }

        static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (IOException) { }
        }

        public sealed class Query : Java.Lang.Object
        {
            internal long[]? Ids;
            public Query SetFilterById(params long[] ids) { Ids = ids; return this; }
        }

        public sealed class Request : Java.Lang.Object
        {
            internal readonly Android.Net.Uri Uri;
            internal string? Title, Destination;
            internal DownloadNetwork AllowedNetworks = DownloadNetwork.Mobile | DownloadNetwork.Wifi;

            public Request(Android.Net.Uri uri) => Uri = uri;

            public Request SetTitle(string? title) { Title = title; return this; }
            /// <summary>
            /// This stub ignores the flag, so the download also runs over a metered connection. In
            /// Android, passing false keeps the download waiting until an unmetered network is
            /// available.
            /// </summary>
            public Request SetAllowedOverMetered(bool allow) => this;
            public Request SetAllowedNetworkTypes(DownloadNetwork flags) { AllowedNetworks = flags; return this; }
            /// <summary>
            /// This stub ignores the visibility, so no notification is ever shown. By default,
            /// Android shows a notification while the download runs.
            /// </summary>
            public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
            public Request SetVisibleInDownloadsUi(bool isVisible) => this;

            public Request SetDestinationInExternalFilesDir(Context context, string? dirType, string subPath)
            {
                var root = context.GetExternalFilesDir(dirType)!.AbsolutePath;
                Destination = System.IO.Path.GetFullPath(System.IO.Path.Join(root, subPath.TrimStart('/')));
                return this;
            }
        }
    }
}
