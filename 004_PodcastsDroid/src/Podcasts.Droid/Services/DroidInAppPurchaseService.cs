/*
 * Handles Google Play billing for two ad-removal products, a subscription and a one-time purchase.
 * InitAsync reads owned purchases to set the two ownership flags. It acknowledges any
 * unacknowledged lifetime purchase and stores the localized prices. The buy methods skip work if
 * already owned, run the purchase flow, set the flag, notify the user and raise a change event.
 * Every operation holds ServiceConnectionAsyncLock and disconnects in finally, so one
 * connect/disconnect pair never overlaps another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling;
using Podcasts.AsyncHelpers;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Services;
using Podcasts.Services.InAppPurchase;

namespace Podcasts.Droid.Services
{
    public class DroidInAppPurchaseService : InAppPurchaseServiceBase
    {
        /// <summary>
        /// Store product ids; every comparison with them ignores case.
        /// </summary>
        private const string ProductCodeRemoveAdsForever = "pt.removeads";
        private const string ProductCodeRemoveAdsSubscription = "pt.removeads.subscription";

        protected override async Task InitAsync()
        {
            using (await ServiceConnectionAsyncLock.LockAsync())
            {
                try
                {
                    // On a failed connection the method returns and the flags keep their previous
                    // values; finally still disconnects.
                    bool success = await CrossInAppBilling.Current.ConnectAsync(true);
                    if (!success)
                    {
                        return;
                    }

                    //Subscription
                    const StringComparison CaseInsensitive = StringComparison.InvariantCultureIgnoreCase;
                    var subscriptions = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.Subscription);
                    // A null purchase list is treated as empty, which leaves the subscription flag
                    // false.
                    var purchases = subscriptions ?? new List<InAppBillingPurchase>();

                    var removeadsSubscriptionPurchase = purchases.FirstOrDefault(p => ProductCodeRemoveAdsSubscription.Equals(p.ProductId, CaseInsensitive));
                    // Only Purchased or Restored counts as owning the subscription; any other
                    // state clears the flag.
                    IsRemoveAdsSubscriptionBuyed = removeadsSubscriptionPurchase != null && (removeadsSubscriptionPurchase.State == PurchaseState.Purchased || removeadsSubscriptionPurchase.State == PurchaseState.Restored);

                    //Lifetime
                    var purchasess = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase) ?? new List<InAppBillingPurchase>();
                    foreach (var purch in purchasess)
                    {
                        if (ProductCodeRemoveAdsForever.Equals(purch.ProductId, CaseInsensitive))
                        {
                            // For the lifetime product only Purchased sets the flag here, and the
                            // flag is never cleared in this loop.
                            if (purch.State == PurchaseState.Purchased)
                            {
                                IsRemoveAdsForeverBuyed = true;
                                // IsAcknowledged is nullable, so both false and null lead to
                                // finalizing, which acknowledges the purchase with the store.
                                if (!(purch.IsAcknowledged == true))
                                {
                                    await CrossInAppBilling.Current.FinalizePurchaseAsync(purch.PurchaseToken);
                                }
                            }
                        }
                    }
                    // A null result returns early and also skips reading the lifetime price.
                    IEnumerable<InAppBillingProduct> items = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.Subscription, ProductCodeRemoveAdsSubscription);
                    if (items == null)
                    {
                        return;
                    }
                    foreach (InAppBillingProduct item in items)
                    {
                        if (ProductCodeRemoveAdsSubscription.Equals(item.ProductId, CaseInsensitive))
                        {
                            // If several entries match, the last one's price is kept.
                            LastSeenRemoveAdsSubscriptionPrice = item.LocalizedPrice;
                        }
                    }

                    IEnumerable<InAppBillingProduct> itemss = await CrossInAppBilling.Current.GetProductInfoAsync(ItemType.InAppPurchase, ProductCodeRemoveAdsForever);
                    if (itemss == null)
                    {
                        return;
                    }
                    foreach (InAppBillingProduct item in itemss)
                    {
                        if (ProductCodeRemoveAdsForever.Equals(item.ProductId, CaseInsensitive))
                        {
                            LastSeenRemoveAdsForeverPrice = item.LocalizedPrice;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged; flags and prices set before the failure stay as they
                    // are.
                    ErrorManagementService.RecordExceptionForAnalytic(ex, "IInAppPurchaseService", "InitAsync");
                }
                finally
                {
                    // Null-conditional because Current may be null; the disconnect is awaited
                    // before the lock is released.
                    Task disconnectTask = CrossInAppBilling.Current?.DisconnectAsync();
                    if (disconnectTask != null)
                    {
                        await disconnectTask;
                    }
                }
            }
        }

        public override async Task BuyRemoveAdsSubscriptionAsync()
        {
            ServiceLocatorPodcast.AnalyticsService.TrackAction("IInAppPurchaseService", "BuyRemoveAdsAsync");
            using (await ServiceConnectionAsyncLock.LockAsync())
            {
                // Ownership comes from InitAsync or an earlier purchase; when set, the store is
                // not contacted.
                if (IsRemoveAdsSubscriptionBuyed)
                {
                    await ServiceLocatorPodcast.MessageService.DisplayToastAsync("Product already bought : thank-you again !");
                    return;
                }

                try
                {
                    bool success = await CrossInAppBilling.Current.ConnectAsync(true);
                    if (!success)
                    {
                        await ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.Billing_CannotConnectYouToTheStore);
                        return;
                    }

                    InAppBillingPurchase purchase = await CrossInAppBilling.Current.PurchaseAsync(ProductCodeRemoveAdsSubscription, ItemType.Subscription);
                    // A null purchase changes nothing and raises no event.
                    if (purchase != null)
                    {
                        // The flag is set before the deferred check, so a deferred purchase leaves
                        // it false.
                        IsRemoveAdsSubscriptionBuyed = purchase.State == PurchaseState.Purchased || purchase.State == PurchaseState.Restored;
                        if (purchase.State == PurchaseState.Deferred)
                        {
                            // Not awaited, so the deferred-payment toast does not hold the lock;
                            // the return also skips RaiseValueChanged.
                            ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.InAppPurchasePaymentPending_Message)
                                .FireAndForgetSafeAsync();
                            return;
                        }

                        if (IsRemoveAdsSubscriptionBuyed)
                        {
                            ServiceLocatorPodcast.AnalyticsService.TrackAction("IInAppPurchaseService", "RemoveAdsBought");
                            await ServiceLocatorPodcast.MessageService.DisplayToastAsync("Thank-you, thank-you and well.. thank-you again !");
                        }
                        // Raised for every non-null, non-deferred result, including states that
                        // leave the flag false.
                        RaiseValueChanged();
                    }
                }
                catch (Exception ex)
                {
                    ErrorManagementService.RecordExceptionForAnalytic(ex, "IInAppPurchaseService", "BuyRemoveAds");
                }
                finally
                {
                    Task disconnectTask = CrossInAppBilling.Current?.DisconnectAsync();
                    if (disconnectTask != null)
                    {
                        await disconnectTask;
                    }
                }
            }
        }


        public override async Task BuyRemoveAdsForeverAsync()
        {
            ServiceLocatorPodcast.AnalyticsService.TrackAction("IInAppPurchaseService", "BuyRemoveAdsForeverAsync");
            using (await ServiceConnectionAsyncLock.LockAsync())
            {
                if (IsRemoveAdsForeverBuyed)
                {
                    await ServiceLocatorPodcast.MessageService.DisplayToastAsync("Product already bought : thank-you again !");
                    return;
                }

                try
                {
                    bool success = await CrossInAppBilling.Current.ConnectAsync(true);
                    if (!success)
                    {
                        await ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.Billing_CannotConnectYouToTheStore);
                        return;
                    }
                    InAppBillingPurchase purchase = await CrossInAppBilling.Current.PurchaseAsync(ProductCodeRemoveAdsForever, ItemType.InAppPurchase);
                    if (purchase != null)
                    {
                        // Unlike InitAsync, Restored also counts as owned here.
                        IsRemoveAdsForeverBuyed = purchase.State == PurchaseState.Purchased || purchase.State == PurchaseState.Restored;
                        if (purchase.State == PurchaseState.Deferred)
                        {
                            ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.InAppPurchasePaymentPending_Message)
                                .FireAndForgetSafeAsync();
                            return;
                        }

                        if (IsRemoveAdsForeverBuyed)
                        {
                            ServiceLocatorPodcast.AnalyticsService.TrackAction("IInAppPurchaseService", "RemoveAdsForeverBought");
                            await ServiceLocatorPodcast.MessageService.DisplayToastAsync("Thank-you, thank-you and well.. thank-you again !");
                        }
                        RaiseValueChanged();
                    }
                }
                catch (Exception ex)
                {
                    ErrorManagementService.RecordExceptionForAnalytic(ex, "IInAppPurchaseService", "BuyRemoveAdsForeverAsync");
                }
                finally
                {
                    Task disconnectTask = CrossInAppBilling.Current?.DisconnectAsync();
                    if (disconnectTask != null)
                    {
                        await disconnectTask;
                    }
                }
            }
        }
    }
}
