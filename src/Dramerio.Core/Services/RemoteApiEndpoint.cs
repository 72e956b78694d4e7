/*
 * Holds the remote API and site addresses for each environment as constants, with BaseUrl and
 * SiteUrl choosing production.
 */
namespace Dramerio.Core.Services;

/// <summary>
/// Endpoint addresses for remote API requests.
/// </summary>
internal static class RemoteApiEndpoint
{
    internal const string StagingBaseUrl = "https://apitest.product.example";
    internal const string PreprodBaseUrl = "https://apiprep.product.example";
    internal const string BetaBaseUrl = "https://apibeta.product.example";
    internal const string ProductionBaseUrl = "https://api.product.example";
    internal const string ProductionSiteUrl = "https://product.example";
    internal const string PreprodSiteUrl = "https://uiprep.product.example";

    /// <summary>
    /// Being const, each use takes this value when compiled, so pointing at another environment
    /// needs a rebuild.
    /// </summary>
    internal const string BaseUrl = ProductionBaseUrl;
    internal const string SiteUrl = ProductionSiteUrl;
}
