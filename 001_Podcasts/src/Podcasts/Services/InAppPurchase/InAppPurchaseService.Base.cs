/*
 * Decides whether ads are removed and keeps the two purchase flags cached in nullable fields. The
 * flags are loaded from Preferences on first read and written through on each set. Subclasses
 * supply the store-specific InitAsync and purchase methods. The constructor starts InitAsync as
 * fire-and-forget. EnsureInitAsync awaits the stored init task, starting one through ReInit when
 * none is stored, and retries once if it throws.
 */
using Podcasts.AsyncHelpers;
using Podcasts.Helpers;

namespace Podcasts.Services.InAppPurchase;

public abstract class InAppPurchaseServiceBase : IInAppPurchaseService
{
    public abstract Task BuyRemoveAdsSubscriptionAsync();
    public abstract Task BuyRemoveAdsForeverAsync();
    protected readonly AsyncLock ServiceConnectionAsyncLock = new();
    private bool? _isRemoveAdsSubscriptionBuyed;
    private bool? _isRemoveAdsLifetimeBuyed;
    private Task? _initTask;

    protected InAppPurchaseServiceBase()
    {
        // InitAsync is abstract and called from the base constructor, so it runs before the
        // derived constructor body. A null result is tolerated.
        Task? task = InitAsync();
        if (task == null)
        {
            return;
        }

        TaskUtilities.FireAndForgetSafeAsync(task);
    }

    public bool ShouldRemoveAds
    {
        get
        {
            // Debug mode always keeps ads. Otherwise either purchase flag, or incitation mode,
            // removes them.
            bool shouldRemoveAds =
                !SettingsService.IsDebugEnabled &&
                (
                    (IsRemoveAdsSubscriptionBuyed) ||
                    (IsRemoveAdsForeverBuyed)
                    ||
                    ServiceLocatorPodcast.IncitationToDonateService.IsInIncitationMode
                );

            return shouldRemoveAds;
        }
    }

    public bool IsRemoveAdsSubscriptionBuyed
    {
        get
        {
            // Null means not yet read, so Preferences is consulted only once per instance.
            if (!_isRemoveAdsSubscriptionBuyed.HasValue)
            {
                _isRemoveAdsSubscriptionBuyed = Preferences.Default.Get<bool>("IsRemoveAdsBuyed", false);
            }

            return _isRemoveAdsSubscriptionBuyed.Value;
        }
        set
        {
            _isRemoveAdsSubscriptionBuyed = value;
            Preferences.Default.Set<bool>("IsRemoveAdsBuyed", value);
        }
    }

    public bool IsRemoveAdsForeverBuyed
    {
        get
        {
            if (!_isRemoveAdsLifetimeBuyed.HasValue)
            {
                _isRemoveAdsLifetimeBuyed = Preferences.Default.Get<bool>("IsRemoveAdsForeverBuyed", false);
            }

            return _isRemoveAdsLifetimeBuyed.Value;
        }
        set
        {
            _isRemoveAdsLifetimeBuyed = value;
            Preferences.Default.Set<bool>("IsRemoveAdsForeverBuyed", value);
        }
    }

    public string LastSeenRemoveAdsSubscriptionPrice
    {
        get
        {
            return Preferences.Default.Get("LastSeenRemoveAdsPrice", "");
        }
        set
        {
            Preferences.Default.Set("LastSeenRemoveAdsPrice", value);
        }
    }

    public string LastSeenRemoveAdsForeverPrice
    {
        get
        {
            return Preferences.Default.Get("LastSeenRemoveAdsForeverPrice", "");
        }
        set
        {
            Preferences.Default.Set("LastSeenRemoveAdsForeverPrice", value);
        }
    }


    public event EventHandler<EventArgs>? ValueChanged;
    protected virtual void RaiseValueChanged()
    {
        this.ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task EnsureInitAsync()
    {
        try
        {
            if (_initTask == null)
            {
                ReInit();
            }
            // The null coalescing covers an InitAsync implementation that returns null.
            await (_initTask ?? Task.CompletedTask);
        }
        catch
        {
            // A failed init gets one fresh attempt. An exception from that attempt propagates to
            // the caller.
            ReInit();
            await (_initTask ?? Task.CompletedTask);
        }
    }

    public void ReInit()
    {
        _initTask = InitAsync();
    }

    protected abstract Task InitAsync();

    /// <summary>
    /// Runs InitAsync directly without storing the task in _initTask, so EnsureInitAsync does not
    /// wait on it.
    /// </summary>
    public Task RestorePurchasesAsync() => InitAsync();
}
