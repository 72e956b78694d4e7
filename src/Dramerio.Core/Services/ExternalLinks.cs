using System.Diagnostics;

namespace Dramerio.Core.Services
{
    /// <summary>
    /// Single place that decides what a page is allowed to navigate to and what gets handed to the
    /// system browser: only well-formed https URLs are ever opened out of process.
    /// </summary>
    public static class ExternalLinks
    {
        /// <summary>
        /// Origin of the app's own pages.
        /// </summary>
        public const string AppOrigin = "http://localhost:5050";

        private static readonly string[] PaidDestinations =
        {
            "/checkout",
            "/upgrade",
            "/account",
            "/redeem"
        };

        /// <summary>
        /// True when the WebView is being asked to show one of the app's own pages.
        /// </summary>
        public static bool IsAppPage(string uri)
        {
            if (string.Equals(uri, "about:blank", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return Uri.TryCreate(uri, UriKind.Absolute, out var candidate)
                && candidate.Scheme == Uri.UriSchemeHttp
                && string.Equals(candidate.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                && candidate.Port == 5050;
        }

        /// <summary>
        /// Accept only absolute https URLs with an actual host. That excludes file:, javascript:,
        /// ms-settings:, search-ms: and non-URL strings a page might inject as an href.
        /// </summary>
        public static bool TryGetBrowserUri(string uri, out Uri browserUri)
        {
            browserUri = null;

            if (!Uri.TryCreate(uri, UriKind.Absolute, out var candidate)) return false;
            if (candidate.Scheme != Uri.UriSchemeHttps) return false;
            if (string.IsNullOrEmpty(candidate.Host)) return false;

            // URLs carrying credentials in the authority part are refused.
            if (!string.IsNullOrEmpty(candidate.UserInfo)) return false;

            browserUri = candidate;
            return true;
        }

        /// <summary>
        /// Resolves a browser destination. Account pages on the vendor site are routed through the
        /// login page with the user's active session.
        /// </summary>
        public static bool TryResolveBrowserUri(string uri, string sessionToken, out Uri browserUri)
        {
            if (!TryGetBrowserUri(uri, out browserUri)) return false;
            if (!IsDramerioSite(browserUri)) return true;

            var siteUri = new Uri("https://vendor-site.example");
            var targetPath = browserUri.PathAndQuery + browserUri.Fragment;
            if (!string.IsNullOrWhiteSpace(sessionToken) && NeedsAccount(browserUri))
            {
                browserUri = new Uri(siteUri, "/login?token=" + Uri.EscapeDataString(sessionToken.Trim()) +
                    "&redirect=" + Uri.EscapeDataString(targetPath));
                return true;
            }

            browserUri = new Uri(siteUri, targetPath);
            return true;
        }

        private static bool IsDramerioSite(Uri uri)
        {
            return string.Equals(uri.Host, "vendor-site.example", StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Host, "www.vendor-site.example", StringComparison.OrdinalIgnoreCase);
        }

        private static bool NeedsAccount(Uri uri)
        {
            var path = uri.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            return PaidDestinations.Contains(path)
                || path.Length == 0 && string.Equals(uri.Fragment, "#pricing", StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryOpenInBrowser(string uri, string sessionToken)
        {
            return TryResolveBrowserUri(uri, sessionToken, out var browserUri) && TryStartBrowser(browserUri);
        }

        public static bool TryOpenInBrowser(string uri)
        {
            return TryGetBrowserUri(uri, out var browserUri) && TryStartBrowser(browserUri);
        }

        private static bool TryStartBrowser(Uri browserUri)
        {
            try
            {
                // UseShellExecute hands the url to the OS association for the https scheme.
                var start = new ProcessStartInfo(browserUri.AbsoluteUri) { UseShellExecute = true };
                using (Process.Start(start))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
