/*
 * Signs one account alias in to Microsoft through an MSAL public client whose token cache is
 * stored in a file under the token directory. It then hands a Graph client built on that app to
 * the mail, calendar, contacts and chat services. AuthenticateAsync or ForceLoginAsync must
 * succeed before any Create...Service call, which otherwise throws. The MSAL app is kept in a
 * field, and the Graph client gets every token through the nested credential, which asks that same
 * app silently.
 */
using Azure.Core;
using CourierCli.Abstractions;
using CourierCli.Helpers;
using Microsoft.Graph;
using Microsoft.Identity.Client;

namespace CourierCli.Providers.Microsoft;

public class MicrosoftAuthProvider : IAuthProvider
{
    /// <summary>
    /// The same list is passed to login, silent refresh and the Graph client, so every token is
    /// requested for all of these permissions at once.
    /// </summary>
    private static readonly string[] Scopes =
    [
        "Mail.ReadWrite",
        "Mail.Send",
        "Calendars.ReadWrite",
        "User.Read",
        "Chat.ReadWrite",
        "Team.ReadBasic.All",
        "ChatMessage.Send",
        "ChannelMessage.Read.All",
        "ChannelMessage.Send",
        "People.Read",
        "User.Read.All",
    ];

    private readonly string _alias;
    private readonly string _tokenDir;
    private IPublicClientApplication? _app;
    private GraphServiceClient? _graphClient;

    public MicrosoftAuthProvider(string alias, string tokenDir)
    {
        _alias = alias;
        _tokenDir = tokenDir;
    }

    public string ProviderName => "Microsoft";
    public string Alias => _alias;

    /// <summary>
    /// Only the first cached account is used. With none, the user is told to log in. If the cached
    /// token can't be refreshed, the silent call fails and _graphClient stays unset.
    /// </summary>
    public async Task AuthenticateAsync(CancellationToken ct = default)
    {
        var app = GetOrCreateApp();
        var accounts = await app.GetAccountsAsync();
        var account = accounts.FirstOrDefault();

        if (account is null)
            throw new InvalidOperationException(
                $"Account '{_alias}' has no cached token. Run 'courier auth login --as {_alias} --provider microsoft'.");

        await app.AcquireTokenSilent(Scopes, account).ExecuteAsync(ct);
        _graphClient = CreateGraphClient(app);
    }

    public async Task ForceLoginAsync(CancellationToken ct = default)
    {
        // Clear existing cache for fresh login
        Directory.CreateDirectory(_tokenDir);
        // The file is removed before the new app is built, so its before-access hook finds nothing
        // to load and no earlier account can be picked up.
        var cacheFile = GetCacheFilePath();
        if (File.Exists(cacheFile))
            File.Delete(cacheFile);

        // forceNew replaces the app in the field, so an in-memory cache from an earlier instance
        // isn't reused.
        var app = GetOrCreateApp(forceNew: true);

        // Try interactive first, fall back to device code if headless
        if (EnvironmentHelper.IsHeadless())
        {
            // Device-code instructions go to standard error so they don't mix with data written to
            // standard output.
            await app.AcquireTokenWithDeviceCode(Scopes, callback =>
            {
                Console.Error.WriteLine(callback.Message);
                return Task.CompletedTask;
            }).ExecuteAsync(ct);
        }
        else
        {
            try
            {
                // Only MsalClientException triggers the device-code fallback; other exception
                // types propagate.
                await app.AcquireTokenInteractive(Scopes)
                    .WithUseEmbeddedWebView(false)
                    .ExecuteAsync(ct);
            }
            catch (MsalClientException)
            {
                // Interactive failed (no browser, permission denied, etc.) — fall back to device code
                await app.AcquireTokenWithDeviceCode(Scopes, callback =>
                {
                    Console.Error.WriteLine(callback.Message);
                    return Task.CompletedTask;
                }).ExecuteAsync(ct);
            }
        }

        _graphClient = CreateGraphClient(app);
    }

    /// <summary>
    /// Removes every cached account and then deletes the file. Deleting afterwards means the file
    /// is gone even if the removal writes the cache back through the after-access hook.
    /// Create...Service calls throw again until the next sign-in.
    /// </summary>
    public async Task LogoutAsync()
    {
        var app = GetOrCreateApp();
        var accounts = await app.GetAccountsAsync();
        foreach (var account in accounts)
        {
            await app.RemoveAsync(account);
        }

        var cacheFile = GetCacheFilePath();
        if (File.Exists(cacheFile))
            File.Delete(cacheFile);

        _graphClient = null;
    }

    /// <summary>
    /// Any failure, whether a token that can't be refreshed or a failing Graph call, is reported as
    /// not authenticated rather than thrown. The Graph client made here is local, so a status check
    /// alone doesn't enable the services.
    /// </summary>
    public async Task<(bool IsAuthenticated, string? Email)> GetStatusAsync()
    {
        try
        {
            var app = GetOrCreateApp();
            var accounts = await app.GetAccountsAsync();
            var account = accounts.FirstOrDefault();

            if (account is null)
                return (false, null);

            await app.AcquireTokenSilent(Scopes, account).ExecuteAsync();
            var client = CreateGraphClient(app);
            var me = await client.Me.GetAsync();
            var email = me?.Mail ?? me?.UserPrincipalName;
            return (true, email);
        }
        catch
        {
            return (false, null);
        }
    }

    public IMailService CreateMailService() =>
        new MicrosoftMailService(_graphClient ?? throw new InvalidOperationException("Not authenticated. Call AuthenticateAsync first."));

    public ICalendarService CreateCalendarService() =>
        new MicrosoftCalendarService(_graphClient ?? throw new InvalidOperationException("Not authenticated. Call AuthenticateAsync first."));

    public IContactsService CreateContactsService() =>
        new MicrosoftContactsService(_graphClient ?? throw new InvalidOperationException("Not authenticated. Call AuthenticateAsync first."));

    public IChatService CreateChatService() =>
        new MicrosoftChatService(_graphClient ?? throw new InvalidOperationException("Not authenticated. Call AuthenticateAsync first."));

    /// <summary>
    /// Returns the stored app unless forceNew is set. Building a new one resolves the client and
    /// tenant ids and hooks in the cache file, so every MSAL cache access reads the file first and
    /// writes it back only when the state changed.
    /// </summary>
    private IPublicClientApplication GetOrCreateApp(bool forceNew = false)
    {
        if (_app is not null && !forceNew)
            return _app;

        var creds = MicrosoftOAuthCredentials.Resolve();
        var app = PublicClientApplicationBuilder
            .Create(creds.ClientId)
            .WithAuthority($"https://login.microsoftonline.com/{creds.TenantId}", true)
            .WithDefaultRedirectUri()
            .Build();

        // Configure disk token cache
        var cacheFile = GetCacheFilePath();
        app.UserTokenCache.SetBeforeAccess(args =>
        {
            if (File.Exists(cacheFile))
            {
                args.TokenCache.DeserializeMsalV3(File.ReadAllBytes(cacheFile));
            }
        });
        app.UserTokenCache.SetAfterAccess(args =>
        {
            if (args.HasStateChanged)
            {
                // The directory is created on each write because it may not exist yet when nothing
                // has been written before.
                Directory.CreateDirectory(_tokenDir);
                File.WriteAllBytes(cacheFile, args.TokenCache.SerializeMsalV3());
            }
        });

        _app = app;
        return app;
    }

    private string GetCacheFilePath() =>
        Path.Combine(_tokenDir, "msal_token_cache.bin");

    private static GraphServiceClient CreateGraphClient(IPublicClientApplication app)
    {
        var credential = new MsalTokenCredential(app, Scopes);
        return new GraphServiceClient(credential, Scopes);
    }

    /// <summary>
    /// Azure TokenCredential wrapper around MSAL for Graph SDK.
    /// </summary>
    private sealed class MsalTokenCredential : TokenCredential
    {
        private readonly IPublicClientApplication _app;
        private readonly string[] _scopes;

        public MsalTokenCredential(IPublicClientApplication app, string[] scopes)
        {
            _app = app;
            _scopes = scopes;
        }

        /// <summary>
        /// The synchronous path blocks on the asynchronous one, so both perform the same silent
        /// lookup.
        /// </summary>
        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            return GetTokenAsync(requestContext, cancellationToken).AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// The scopes in requestContext are ignored: every token is requested for the fixed scope
        /// list with the first cached account. Silent acquisition fails when no account is cached.
        /// </summary>
        public override async ValueTask<AccessToken> GetTokenAsync(
            TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            var accounts = await _app.GetAccountsAsync();
            var result = await _app.AcquireTokenSilent(_scopes, accounts.FirstOrDefault())
                .ExecuteAsync(cancellationToken);

            return new AccessToken(result.AccessToken, result.ExpiresOn);
        }
    }
}
