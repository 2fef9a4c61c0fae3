/*
 * Picks a panel feed URL: a configured value is used if it passes IsAllowed, and only when none is
 * configured is one derived from a public shop URL that ends in "/shop". A rejected result comes
 * back as "", and an accepted one as the Uri's AbsoluteUri.
 */
using System;

namespace CylaLix.Protocol
{
    public static class PanelFeedUrl
    {
        public static bool IsAllowed(string value)
        {
            Uri uri;
            // Accepts only absolute http or https URLs with a host, at most 2048 characters, with
            // no comma, CR or LF, and with no user info or fragment.
            return !string.IsNullOrWhiteSpace(value) &&
                   value.Length <= 2048 &&
                   value.IndexOf(',') < 0 &&
                   value.IndexOf('\r') < 0 &&
                   value.IndexOf('\n') < 0 &&
                   Uri.TryCreate(value, UriKind.Absolute, out uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp ||
                    uri.Scheme == Uri.UriSchemeHttps) &&
                   !string.IsNullOrWhiteSpace(uri.Host) &&
                   string.IsNullOrEmpty(uri.UserInfo) &&
                   string.IsNullOrEmpty(uri.Fragment);
        }

        public static string Resolve(string configured, string publicShopUrl)
        {
            var explicitUrl = (configured ?? "").Trim();
            // A non-empty configured value that fails validation yields "" and does not fall back
            // to the shop URL.
            if (explicitUrl.Length > 0)
                return IsAllowed(explicitUrl)
                    ? new Uri(explicitUrl).AbsoluteUri : "";

            var shop = (publicShopUrl ?? "").Trim().TrimEnd('/');
            const string suffix = "/shop";
            if (!IsAllowed(shop) || !shop.EndsWith(suffix, StringComparison.Ordinal))
                return "";
            var derived = shop.Substring(0, shop.Length - suffix.Length)
                + "/api/panel/links.xml";
            return IsAllowed(derived) ? new Uri(derived).AbsoluteUri : "";
        }
    }
}
