using System;
using System.Threading.Tasks;
using Solmeto.Helpers;
using Solmeto.Services.Subscription.Remote;

namespace Solmeto.Services.Subscription
{
    /// <summary>
    /// Opens the website's account pages signed in, and checks whether an upgrade has landed.
    /// </summary>
    public static class CheckoutCoordinator
    {
        /// <summary>
        /// Opens <paramref name="url"/> in the browser, with the one-time sign-in token from
        /// <see cref="ISubscriptionService.CreateWebSessionAsync"/> appended as <c>ott</c> when
        /// there is one.
        /// </summary>
        public static async Task OpenWebSessionPageAsync(ISubscriptionService service, string url)
        {
            string? ott = await service.CreateWebSessionAsync();
            var target = string.IsNullOrEmpty(ott)
                ? url
                : url + (url.Contains('?') ? "&" : "?") + "ott=" + Uri.EscapeDataString(ott);
            BrowserLauncher.Open(target, "web session page");
        }

        /// <summary>
        /// Drops the remote service's cached plan and answers whether the tier is no longer Free.
        /// </summary>
        public static async Task<bool> IsUpgradedAsync(ISubscriptionService service)
        {
            if (service is StripeSubscriptionService remote)
            {
                remote.InvalidateCache();
            }

            return await service.GetCurrentTierAsync() != SubscriptionTier.Free;
        }
    }
}
