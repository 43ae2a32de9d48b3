/*
 * Google implementation of the auth provider. It gets a user credential for Gmail and Calendar
 * from Google's authorization broker, which stores tokens in a file store under this alias's token
 * directory, and builds mail and calendar services from that credential. AuthenticateAsync or
 * ForceLoginAsync must run before CreateMailService or CreateCalendarService, which throw
 * otherwise. GetStatusAsync and LogoutAsync ignore the cached credential and call AuthorizeAsync
 * themselves. They check the token directory first, so an alias that was never logged in returns
 * without starting a login. Contacts and chat are not offered and return null.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using CourierCli.Abstractions;

namespace CourierCli.Providers.Google;

public class GoogleAuthProvider : IAuthProvider
{
    /// <summary>
    /// Set by AuthenticateAsync and ForceLoginAsync, cleared by LogoutAsync; the Create methods
    /// read only this field.
    /// </summary>
    private UserCredential? _credential;

    /// <summary>
    /// Both scopes are requested in one consent, so a single login serves both the mail and the
    /// calendar service.
    /// </summary>
    private static readonly string[] Scopes =
    [
        GmailService.Scope.MailGoogleCom,
        CalendarService.Scope.Calendar,
    ];

    public string ProviderName => "Google";
    public string Alias { get; }
    private readonly string _tokenDir;

    public GoogleAuthProvider(string alias, string tokenDir)
    {
        Alias = alias;
        _tokenDir = tokenDir;
    }

    public async Task AuthenticateAsync(CancellationToken ct = default)
    {
        _credential = await AuthorizeAsync(ct);
    }

    public async Task ForceLoginAsync(CancellationToken ct = default)
    {
        // Remove cached tokens to force a fresh auth flow
        if (Directory.Exists(_tokenDir))
        {
            // With the token files gone the broker finds no stored token and runs the full
            // ConsoleCodeReceiver flow.
            Directory.Delete(_tokenDir, true);
        }
        _credential = await AuthorizeAsync(ct);
    }

    public async Task LogoutAsync()
    {
        if (Directory.Exists(_tokenDir))
        {
            // Revocation comes before the delete because it needs the stored token to build the
            // credential.
            try { await (await AuthorizeAsync()).RevokeTokenAsync(CancellationToken.None); }
            catch { /* Token revocation is best-effort; local token still deleted */ }

            Directory.Delete(_tokenDir, true);
        }
        _credential = null;
    }

    public async Task<(bool IsAuthenticated, string? Email)> GetStatusAsync()
    {
        if (!Directory.Exists(_tokenDir))
            return (false, null);

        try
        {
            var credential = await AuthorizeAsync();

            // Check if token is expired and try refresh
            if (credential.Token?.IsStale == true)
            {
                var refreshed = await credential.RefreshTokenAsync(CancellationToken.None);
                if (!refreshed)
                    return (false, null);
            }

            using var gmail = CreateGmailServiceInternal(credential);
            // "me" names the authenticated account; any failure here, such as a network error or a
            // revoked token, ends in the catch as not authenticated.
            var profile = await gmail.Users.GetProfile("me").ExecuteAsync();
            return (true, profile.EmailAddress);
        }
        catch
        {
            return (false, null);
        }
    }

    public IMailService CreateMailService()
    {
        var credential = _credential ?? throw new InvalidOperationException("Not authenticated. Call AuthenticateAsync first.");
        return new GoogleMailService(CreateGmailServiceInternal(credential));
    }

    public ICalendarService CreateCalendarService()
    {
        var credential = _credential ?? throw new InvalidOperationException("Not authenticated. Call AuthenticateAsync first.");
        return new GoogleCalendarService(CreateCalendarServiceInternal(credential));
    }

    public IContactsService? CreateContactsService() => null;
    public IChatService? CreateChatService() => null;

    private async Task<UserCredential> AuthorizeAsync(CancellationToken ct = default)
    {
        var creds = OAuthClientCredentials.Resolve();
        var secrets = new ClientSecrets
        {
            ClientId = creds.ClientId,
            ClientSecret = creds.ClientSecret
        };

        // "user" is the key of the token entry inside the store, which is enough because each
        // alias has its own directory. The second FileDataStore argument makes _tokenDir a full
        // path, and a new receiver per call gets its own port.
        return await GoogleWebAuthorizationBroker.AuthorizeAsync(
            secrets,
            Scopes,
            "user",
            ct,
            new FileDataStore(_tokenDir, true),
            new ConsoleCodeReceiver());
    }

    private static GmailService CreateGmailServiceInternal(UserCredential credential)
    {
        return new GmailService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "courier"
        });
    }

    private static CalendarService CreateCalendarServiceInternal(UserCredential credential)
    {
        return new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "courier"
        });
    }
}
