// Stand-in for PnP.Framework (not the real library): the sign-in, which signs nobody in and gives
// a context over the in-memory tenant, and the site creation information.
using Microsoft.Identity.Client;
using Microsoft.SharePoint.Client;

namespace PnP.Framework
{
    public enum AzureEnvironment { Production }

    public class AuthenticationManager
    {
        private AuthenticationManager() { }

        /// <summary>No browser is opened and no token cache is used.</summary>
        public static AuthenticationManager CreateWithInteractiveLogin(string clientId, Action<string, int> openBrowser,
            string? unused1, string? unused2, string? unused3, AzureEnvironment environment,
            Action<ITokenCache> tokenCacheCallback, bool unused4) => new();

        public Task<ClientContext> GetContextAsync(string siteUrl, CancellationToken cancellationToken, string unused1, string unused2)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(new ClientContext(siteUrl));
        }
    }
}

namespace PnP.Framework.Sites
{
    public class TeamSiteCollectionCreationInformation
    {
        public string DisplayName { get; set; } = "";
        public string Alias { get; set; } = "";
        public string? Description { get; set; }
        public bool IsPublic { get; set; }
        public string[]? Owners { get; set; }
    }

    public class CommunicationSiteCollectionCreationInformation
    {
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
        public string? Description { get; set; }
    }
}
