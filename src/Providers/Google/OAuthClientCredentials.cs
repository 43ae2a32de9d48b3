/*
 * Picks the OAuth client id and secret for Google sign-in from environment variables, then a JSON
 * file under the user's application data folder, then built-in placeholder values; the first
 * source with a non-empty id wins.
 */
using System.Text.Json;

namespace CourierCli.Providers.Google;

public record OAuthClientCredentials(string ClientId, string ClientSecret)
{
    private const string DefaultClientId = "YOUR_GOOGLE_CLIENT_ID";
    private const string DefaultClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";

    /// <summary>
    /// SpecialFolderOption.Create makes the application data folder itself if absent, but not the
    /// courier folder below it.
    /// </summary>
    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "courier");
    private static readonly string ConfigFile = Path.Combine(ConfigDir, "credentials.json");

    /// <summary>
    /// Resolution order:
    /// 1. COURIER_GOOGLE_CLIENT_ID / COURIER_GOOGLE_CLIENT_SECRET environment variables
    /// 2. courier/credentials.json in the application data folder
    /// 3. Built-in defaults
    /// </summary>
    public static OAuthClientCredentials Resolve()
    {
        var envId = Environment.GetEnvironmentVariable("COURIER_GOOGLE_CLIENT_ID");
        var envSecret = Environment.GetEnvironmentVariable("COURIER_GOOGLE_CLIENT_SECRET");
        // Only the id chooses the source: an id without a secret is paired with the default
        // secret, and a secret without an id is ignored.
        if (!string.IsNullOrEmpty(envId))
            return new OAuthClientCredentials(envId, envSecret ?? DefaultClientSecret);

        if (File.Exists(ConfigFile))
        {
            // A malformed file makes JsonDocument.Parse throw rather than fall through to the
            // defaults.
            using var doc = JsonDocument.Parse(File.ReadAllText(ConfigFile));
            var root = doc.RootElement;
            var fileId = root.TryGetProperty("client_id", out var idProp) ? idProp.GetString() : null;
            var fileSecret = root.TryGetProperty("client_secret", out var secretProp) ? secretProp.GetString() : null;
            if (!string.IsNullOrEmpty(fileId))
                return new OAuthClientCredentials(fileId, fileSecret ?? DefaultClientSecret);
        }

        return new OAuthClientCredentials(DefaultClientId, DefaultClientSecret);
    }
}
