/*
 * Checks in-app billing purchase signatures against a public key that is rebuilt at run time from
 * three transformed parts.
 */
using Plugin.InAppBilling.Abstractions;
using Plugin.InAppBilling.InAppBillingImplementation;
using System.Threading.Tasks;

namespace Podcasts.Droid.Services
{
    public class VerifyIAPPurchase : IInAppBillingVerifyPurchase
    {
        private const string key1 = "XOR_key1";
        private const string key2 = "XOR_key2";
        private const string key3 = "XOR_key3";
        public Task<bool> VerifyPurchase(string signedData, string signature, string productId = null, string transactionId = null)
        {
            // Each part is transformed with its own index, and the parts are joined in 1-2-3
            // order, so changing either an index or the order yields a different key.
            var key1 = InAppBillingSecurity.TransformString(VerifyIAPPurchase.key1, 1);
            var key2 = InAppBillingSecurity.TransformString(VerifyIAPPurchase.key2, 2);
            var key3 = InAppBillingSecurity.TransformString(VerifyIAPPurchase.key3, 3);
            var result = InAppBillingSecurity.VerifyPurchase(key1 + key2 + key3, signedData, signature);
            // Verification runs synchronously and its result is wrapped in an already completed
            // task.
            return Task.FromResult(result);
        }
    }
}
