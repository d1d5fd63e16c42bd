/*
 * Handles ad removal purchases: buy a subscription or a permanent unlock, restore past purchases,
 * and expose the resulting ShouldRemoveAds flag, the last seen prices and a ValueChanged event.
 */
using System;
using System.Threading.Tasks;

namespace Podcasts.Services.InAppPurchase
{
    public interface IInAppPurchaseService
    {
        bool ShouldRemoveAds { get; }

        Task BuyRemoveAdsSubscriptionAsync();

        Task BuyRemoveAdsForeverAsync();

        Task EnsureInitAsync();

        string LastSeenRemoveAdsSubscriptionPrice { get; }

        string LastSeenRemoveAdsForeverPrice { get; }

        // Notifications
        event EventHandler<EventArgs> ValueChanged;
        Task RestorePurchasesAsync();
    }
}
