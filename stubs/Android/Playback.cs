// Stand-in machinery shared by the players (Android.Media.MediaPlayer, ExoPlayer, Cast RemoteMediaClient): the
// duration of a media (X-Duration header, else its length at 16 kB/s) and a playback clock that moves the position
// while playing (times the speed) and calls back on a background thread when the end is reached.
using System.Globalization;

namespace Android.StandIn;

enum ProbeFailure { Network, Timeout, HttpStatus, NotFound }

sealed class MediaProbeException(ProbeFailure failure, int httpStatus = 0, Exception? inner = null)
    : Exception($"Media unreadable: {failure} {httpStatus}", inner)
{
    public ProbeFailure Failure { get; } = failure;
    public int HttpStatus { get; } = httpStatus;
}

static class MediaProbe
{
    // The fixed bitrate at which a media's length in bytes is read as a duration.
    public const int BytesPerSecond = 16_000;

    internal static readonly HttpClient Http = new(new Xamarin.Android.Net.AndroidClientHandler()) { Timeout = TimeSpan.FromSeconds(30) };

    public static bool IsHttp(string source) =>
        source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    public static string LocalPath(string source) =>
        source.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(source["file://".Length..]) : source;

    public static async Task<long> DurationMsAsync(string source, CancellationToken ct)
    {
        if (!IsHttp(source))
        {
            var path = LocalPath(source);
            if (!File.Exists(path))
                throw new MediaProbeException(ProbeFailure.NotFound);
            return new FileInfo(path).Length * 1000 / BytesPerSecond;
        }

        var duration = await AskAsync(HttpMethod.Head, source, ct, throwOnStatus: false);
        return duration ?? await AskAsync(HttpMethod.Get, source, ct, throwOnStatus: true) ?? 0;
    }

    static async Task<long?> AskAsync(HttpMethod method, string url, CancellationToken ct, bool throwOnStatus)
    {
        try
        {
            using var request = new HttpRequestMessage(method, url);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                return throwOnStatus ? throw new MediaProbeException(ProbeFailure.HttpStatus, (int)response.StatusCode) : null;
            if (response.Headers.TryGetValues("X-Duration", out var values) && ParseSeconds(values.First()) is double seconds)
                return (long)(seconds * 1000);
            return response.Content.Headers.ContentLength * 1000 / BytesPerSecond;
        }
        catch (HttpRequestException e)
        {
            throw new MediaProbeException(ProbeFailure.Network, 0, e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new MediaProbeException(ProbeFailure.Timeout, 0, e);
        }
    }

    // X-Duration: seconds ("1834.5") or a time span ("00:30:34").
    static double? ParseSeconds(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s
        : TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var span) ? span.TotalSeconds
        : null;
}

sealed class PlaybackClock(Action onEnded)
{
    readonly object _lock = new();
    long _baseMs;
    long? _startedAt;
    float _speed = 1f;
    Timer? _timer;

    public long DurationMs { get; private set; }
    public bool Running { get { lock (_lock) return _startedAt != null; } }

    public long PositionMs
    {
        get
        {
            lock (_lock)
            {
                var position = _startedAt is long t ? _baseMs + (long)((Environment.TickCount64 - t) * _speed) : _baseMs;
                return DurationMs > 0 ? Math.Clamp(position, 0, DurationMs) : Math.Max(position, 0);
            }
        }
    }

    public float Speed
    {
        get { lock (_lock) return _speed; }
        set
        {
            lock (_lock)
            {
                Rebase();
                _speed = value > 0 ? value : 1f;
                Arm();
            }
        }
    }

    public void Reset(long durationMs)
    {
        lock (_lock)
        {
            DurationMs = Math.Max(durationMs, 0);
            _baseMs = 0;
            _startedAt = null;
            _timer?.Dispose();
        }
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_startedAt != null)
                return;
            _startedAt = Environment.TickCount64;
            Arm();
        }
    }

    public void Pause()
    {
        lock (_lock)
        {
            _baseMs = PositionMs;
            _startedAt = null;
            _timer?.Dispose();
        }
    }

    public void Seek(long positionMs)
    {
        lock (_lock)
        {
            _baseMs = DurationMs > 0 ? Math.Clamp(positionMs, 0, DurationMs) : Math.Max(positionMs, 0);
            if (_startedAt != null)
                _startedAt = Environment.TickCount64;
            Arm();
        }
    }

    void Rebase()
    {
        _baseMs = PositionMs;
        if (_startedAt != null)
            _startedAt = Environment.TickCount64;
    }

    void Arm()
    {
        _timer?.Dispose();
        _timer = null;
        if (_startedAt == null || DurationMs <= 0)
            return;
        var remaining = (long)Math.Ceiling((DurationMs - PositionMs) / _speed);
        _timer = new Timer(_ => Fire(), null, Math.Max(remaining, 0), Timeout.Infinite);
    }

    void Fire()
    {
        lock (_lock)
        {
            if (_startedAt == null)
                return;
            if (PositionMs < DurationMs)
            {
                Arm();
                return;
            }
            _baseMs = DurationMs;
            _startedAt = null;
        }
        onEnded();
    }
}
