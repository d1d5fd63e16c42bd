// Stand-in for the app's service libraries: Plugin.InAppBilling (answers unpaid: products with prices, no purchase
// owned, a purchase attempt is not completed; only AndroidHost.GrantPurchaseForTest makes one owned),
// Plugin.Settings (CrossSettings persisted to files in the app data folder), Microsoft.AppCenter, Firebase and
// Google Analytics (no-ops: nothing is sent), Square.Picasso (fetches the image through AndroidClientHandler) and
// Xamarin.Android.Net.AndroidClientHandler (sends the hosts listed in PODCASTS_HOSTS to their local addresses).
using System.Net;
using System.Text.Json;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.StandIn;

namespace Plugin.InAppBilling
{
    public enum ItemType { InAppPurchase, InAppPurchaseConsumable, Subscription }
    public enum PurchaseState { Unknown, Purchased, Canceled, Refunded, Purchasing, Failed, Restored, Deferred, PaymentPending }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; } = "";
        public string? LocalizedPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; } = "";
        public PurchaseState State { get; set; }
        public bool? IsAcknowledged { get; set; }
        public string? PurchaseToken { get; set; }
        internal ItemType ItemType;
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync(bool enablePendingPurchases = true);
        Task DisconnectAsync();
        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
        Task<InAppBillingPurchase?> PurchaseAsync(string productId, ItemType itemType, string? obfuscatedAccountId = null, string? obfuscatedProfileId = null);
        Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier);
    }

    public static class CrossInAppBilling
    {
        internal static readonly UnpaidStore Store = new();
        public static IInAppBilling Current => Store;
    }

    // The store of a user who has paid nothing.
    sealed class UnpaidStore : IInAppBilling
    {
        readonly List<InAppBillingPurchase> _granted = new();

        /// <summary>
        /// Connection always succeeds here without reaching any billing service, whereas the
        /// plugin's result depends on connecting to the store's billing service.
        /// </summary>
        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);
        public Task DisconnectAsync() => Task.CompletedTask;

        /// <summary>
        /// Every requested id comes back with a fixed price here, 0.99 for subscriptions and 4.99
        /// for anything else, and no store is queried; the plugin asks the store and returns only
        /// the products the store knows, priced in the user's currency.
        /// </summary>
        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult<IEnumerable<InAppBillingProduct>>(productIds.Select(id => new InAppBillingProduct
            {
                ProductId = id,
                LocalizedPrice = itemType == ItemType.Subscription ? "$0.99" : "$4.99",
            }).ToList());

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            lock (_granted)
                return Task.FromResult<IEnumerable<InAppBillingPurchase>>(_granted.Where(p => p.ItemType == itemType).ToList());
        }

        // The purchase sheet is never completed (as if the user closed it): no purchase results.
        public Task<InAppBillingPurchase?> PurchaseAsync(string productId, ItemType itemType, string? obfuscatedAccountId = null, string? obfuscatedProfileId = null) =>
            Task.FromResult<InAppBillingPurchase?>(null);

        /// <summary>
        /// A token counts as finalized here only when it belongs to a purchase added through Grant,
        /// and acknowledging just sets the flag on that object; the plugin acknowledges or consumes
        /// the purchase with the store.
        /// </summary>
        public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier)
        {
            lock (_granted)
            {
                var results = new List<(string, bool)>();
                foreach (var token in transactionIdentifier)
                {
                    var purchase = _granted.FirstOrDefault(p => p.PurchaseToken == token);
                    if (purchase != null)
                        purchase.IsAcknowledged = true;
                    results.Add((token, purchase != null));
                }
                return Task.FromResult<IEnumerable<(string Id, bool Success)>>(results);
            }
        }

        internal void Grant(string productId, ItemType itemType)
        {
            lock (_granted)
                _granted.Add(new InAppBillingPurchase
                {
                    ProductId = productId,
                    State = PurchaseState.Purchased,
                    IsAcknowledged = false,
                    PurchaseToken = "test-token-" + Guid.NewGuid().ToString("N"),
                    ItemType = itemType,
                });
        }

        internal void Clear()
        {
            lock (_granted)
                _granted.Clear();
        }
    }
}

namespace Plugin.Settings
{
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue, string? fileName = null);
        bool GetValueOrDefault(string key, bool defaultValue, string? fileName = null);
        bool AddOrUpdateValue(string key, string value, string? fileName = null);
        bool AddOrUpdateValue(string key, bool value, string? fileName = null);
        void Remove(string key, string? fileName = null);
    }

    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    // One JSON file per settings file name under <app data>/shared_prefs, re-read when the data folder changes.
    sealed class FileSettings : ISettings
    {
        readonly object _lock = new();
        readonly Dictionary<string, Dictionary<string, string>> _files = new();

        public string GetValueOrDefault(string key, string defaultValue, string? fileName = null)
        {
            lock (_lock)
                return Values(fileName, out _).TryGetValue(key, out var value) ? value : defaultValue;
        }

        public bool GetValueOrDefault(string key, bool defaultValue, string? fileName = null) =>
            bool.TryParse(GetValueOrDefault(key, "", fileName), out var value) ? value : defaultValue;

        public bool AddOrUpdateValue(string key, string value, string? fileName = null)
        {
            lock (_lock)
            {
                var values = Values(fileName, out var path);
                values[key] = value;
                File.WriteAllText(path, JsonSerializer.Serialize(values));
                return true;
            }
        }

        public bool AddOrUpdateValue(string key, bool value, string? fileName = null) => AddOrUpdateValue(key, value.ToString(), fileName);

        public void Remove(string key, string? fileName = null)
        {
            lock (_lock)
            {
                var values = Values(fileName, out var path);
                if (values.Remove(key))
                    File.WriteAllText(path, JsonSerializer.Serialize(values));
            }
        }

        Dictionary<string, string> Values(string? fileName, out string path)
        {
            var folder = Path.Combine(AndroidHost.DataDirectory, "shared_prefs");
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, (string.IsNullOrEmpty(fileName) ? "default" : fileName) + ".json");
            if (!_files.TryGetValue(path, out var values))
            {
                values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new() : new();
                _files[path] = values;
            }
            return values;
        }
    }
}

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services) { }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string>? properties = null) { }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string>? properties = null) { }
    }
}

namespace Firebase.Analytics
{
    public sealed class FirebaseAnalytics : Java.Lang.Object
    {
        static readonly FirebaseAnalytics Instance = new();
        public static FirebaseAnalytics GetInstance(Context context) => Instance;
        public void SetUserProperty(string name, string? value) { }
        public void LogEvent(string? name, Bundle? parameters) { }
    }
}

namespace Android.Gms.Analytics
{
    public sealed class GoogleAnalytics : Java.Lang.Object
    {
        static readonly GoogleAnalytics Instance = new();
        public static GoogleAnalytics GetInstance(Context context) => Instance;
        public void SetLocalDispatchPeriod(int dispatchPeriodInSeconds) { }
        public Tracker NewTracker(string trackingId) => new();
    }

    public sealed class Tracker : Java.Lang.Object
    {
        public void EnableExceptionReporting(bool enable) { }
        public void SetClientId(string clientId) { }
        public void SetLanguage(string language) { }
        public void SetViewportSize(string viewportSize) { }
        public void SetScreenName(string screenName) { }
        public void Set(string key, string value) { }
        public void Send(IDictionary<string, string> parameters) { }
    }

    public static class HitBuilders
    {
        public sealed class ExceptionBuilder
        {
            public ExceptionBuilder SetDescription(string description) => this;
            public ExceptionBuilder SetFatal(bool fatal) => this;
            public IDictionary<string, string> Build() => new Dictionary<string, string>();
        }

        public sealed class EventBuilder
        {
            public EventBuilder SetCategory(string category) => this;
            public EventBuilder SetAction(string action) => this;
            public IDictionary<string, string> Build() => new Dictionary<string, string>();
        }

        public sealed class ScreenViewBuilder
        {
            public IDictionary<string, string> Build() => new Dictionary<string, string>();
        }
    }
}

namespace Square.Picasso
{
    public sealed class Picasso : Java.Lang.Object
    {
        static readonly Picasso Instance = new();
        public static Picasso Get() => Instance;
        public RequestCreator Load(string? path) => new(path);
    }

    // Get() really fetches the image (blocking, as Picasso's); the bitmap has the requested size.
    public sealed class RequestCreator : Java.Lang.Object
    {
        readonly string? _path;
        int _width = 1, _height = 1;
        internal RequestCreator(string? path) => _path = path;

        public RequestCreator Resize(int targetWidth, int targetHeight) { _width = targetWidth; _height = targetHeight; return this; }

        /// <summary>
        /// Null and empty paths both throw here, at Get; in Picasso an empty path already throws in
        /// Load, and for a null path Get returns null instead of throwing.
        /// </summary>
        public Bitmap Get()
        {
            if (string.IsNullOrEmpty(_path))
                throw new Java.Lang.Exception("IllegalArgumentException: path must not be empty");
            try
            {
                if (MediaProbe.IsHttp(_path))
                    MediaProbe.Http.GetByteArrayAsync(_path).GetAwaiter().GetResult();
                else if (!File.Exists(MediaProbe.LocalPath(_path)))
                    throw new FileNotFoundException(_path);
            }
            catch (Exception e)
            {
                throw new Java.IO.IOException("Failed to load " + _path, e);
            }
            // Without a call to Resize the bitmap stays 1 by 1 here, whereas Picasso gives the
            // decoded image its own size.
            return Bitmap.Decoded(_width, _height);
        }
    }
}

namespace Xamarin.Android.Net
{
    // The device's network: requests to a host listed in PODCASTS_HOSTS ("host=http://127.0.0.1:5080,...") go to that
    // address (scheme, host and port replaced; path and query kept; the original host sent as X-Forwarded-Host, the Host
// header being the local address's, which servers bound to it expect), others unchanged.
    // Redirects are followed here so that they are mapped too; the response tells the original (unmapped) address.
    public class AndroidClientHandler : HttpClientHandler
    {
        const int MaxRedirects = 10;
        const string ForwardedHost = "X-Forwarded-Host";

        public AndroidClientHandler() => AllowAutoRedirect = false;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var original = request.RequestUri!;
            for (var redirects = 0; ; redirects++)
            {
                var mapped = Map(original);
                request.RequestUri = mapped;
                request.Headers.Remove(ForwardedHost);
                if (mapped != original)
                    request.Headers.TryAddWithoutValidation(ForwardedHost, original.IsDefaultPort ? original.Host : original.Authority);
                var response = await base.SendAsync(request, cancellationToken);
                var location = response.Headers.Location;
                if (redirects >= MaxRedirects || location == null || (int)response.StatusCode is < 300 or > 399 or 304)
                {
                    request.RequestUri = original;
                    return response;
                }
                response.Dispose();
                original = location.IsAbsoluteUri ? location : new Uri(original, location);
                if (response.StatusCode is HttpStatusCode.SeeOther || (request.Method == HttpMethod.Post && (int)response.StatusCode is 301 or 302))
                {
                    request.Method = HttpMethod.Get;
                    request.Content = null;
                }
            }
        }

        static Uri Map(Uri uri)
        {
            var setting = System.Environment.GetEnvironmentVariable("PODCASTS_HOSTS");
            if (string.IsNullOrWhiteSpace(setting))
                return uri;
            foreach (var entry in setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var eq = entry.IndexOf('=');
                if (eq <= 0 || !string.Equals(entry[..eq].Trim(), uri.Host, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!Uri.TryCreate(entry[(eq + 1)..].Trim(), UriKind.Absolute, out var target))
                    continue;
                return new UriBuilder(uri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
            }
            return uri;
        }
    }
}
