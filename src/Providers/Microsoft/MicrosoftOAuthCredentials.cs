/*
 * Resolves the Microsoft client id and tenant, taking the first source that gives a non-empty
 * client id: environment variables, then a JSON file in the per-user application data folder, then
 * built-in values. The tenant falls back to "common" on its own whenever the chosen source has
 * none.
 */
using System.Text.Json;

namespace CourierCli.Providers.Microsoft;

public record MicrosoftOAuthCredentials(string ClientId, string TenantId)
{
    private const string DefaultClientId = "YOUR_MICROSOFT_CLIENT_ID";
    private const string DefaultTenantId = "common";

    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "courier");
    private static readonly string ConfigFile = Path.Combine(ConfigDir, "ms-credentials.json");

    /// <summary>
    /// Resolution order:
    /// 1. COURIER_MS_CLIENT_ID / COURIER_MS_TENANT_ID environment variables
    /// 2. courier/ms-credentials.json in the application data folder
    /// 3. Built-in defaults
    /// </summary>
    public static MicrosoftOAuthCredentials Resolve()
    {
        var envId = Environment.GetEnvironmentVariable("COURIER_MS_CLIENT_ID");
        var envTenant = Environment.GetEnvironmentVariable("COURIER_MS_TENANT_ID");
        // The tenant variable is read only with the id variable, so a tenant set without an id
        // falls through and is ignored.
        if (!string.IsNullOrEmpty(envId))
            return new MicrosoftOAuthCredentials(envId, envTenant ?? DefaultTenantId);

        if (File.Exists(ConfigFile))
        {
            var json = File.ReadAllText(ConfigFile);
            // Malformed JSON or a non-string property value throws to the caller instead of
            // falling back; an empty client_id falls back to the built-in values.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var fileId = root.TryGetProperty("client_id", out var idProp) ? idProp.GetString() : null;
            var fileTenant = root.TryGetProperty("tenant_id", out var tenantProp) ? tenantProp.GetString() : null;
            if (!string.IsNullOrEmpty(fileId))
                return new MicrosoftOAuthCredentials(fileId, fileTenant ?? DefaultTenantId);
        }

        return new MicrosoftOAuthCredentials(DefaultClientId, DefaultTenantId);
    }
}
