using System.Text.Json;
using CourierCli.Models;
using CourierCli.Providers.Google;
using CourierCli.Providers.Microsoft;

namespace CourierCli.Abstractions;

public static class AccountManager
{
    /// <summary>
    /// Everything the tool persists lives under this per-user folder: the manifest at its root and
    /// one token cache folder per alias below tokens.
    /// </summary>
    private static readonly string ConfigDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "courier");

    private static readonly string ManifestPath = Path.Combine(ConfigDir, "accounts.json");
    private static readonly string TokensDir = Path.Combine(ConfigDir, "tokens");

    /// <summary>
    /// Camel-case naming must stay the same for reading and writing, or manifests written before a
    /// change will no longer deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Loads the account manifest from disk. Performs lazy migration from legacy
    /// single-account layout if needed.
    /// </summary>
    public static AccountManifest LoadManifest()
    {
        // Migration has to run before the existence check, because it is what writes the manifest
        // for an old single-account install.
        MigrateIfNeeded();

        if (!File.Exists(ManifestPath))
            return new AccountManifest();

        var json = File.ReadAllText(ManifestPath);
        // A file holding the JSON literal null deserializes to null, so it is treated like a
        // missing manifest.
        var manifest = JsonSerializer.Deserialize<AccountManifest>(json, JsonOptions)
                       ?? new AccountManifest();
        // The serializer fills a dictionary of its own, which compares case-sensitively.
        manifest.Accounts = new Dictionary<string, AccountEntry>(manifest.Accounts, StringComparer.OrdinalIgnoreCase);
        return manifest;
    }

    /// <summary>
    /// Saves the account manifest to disk.
    /// </summary>
    public static void SaveManifest(AccountManifest manifest)
    {
        Directory.CreateDirectory(ConfigDir);
        var json = JsonSerializer.Serialize(manifest, JsonOptions);
        File.WriteAllText(ManifestPath, json);
    }

    /// <summary>
    /// Creates an auth provider for the given account alias and provider type.
    /// </summary>
    public static IAuthProvider CreateProvider(string providerType, string alias)
    {
        // The alias is used directly as a folder name, so each account's tokens stay apart only
        // while aliases are distinct. A configured account's folder is named as the manifest
        // spells its alias, in whatever case the alias is given.
        alias = LoadManifest().Accounts.Keys.FirstOrDefault(
            k => string.Equals(k, alias, StringComparison.OrdinalIgnoreCase)) ?? alias;
        var tokenCacheDir = Path.Combine(TokensDir, alias);

        // Provider names match regardless of case, so "Google" and "google" in the manifest both
        // work.
        return providerType.ToLowerInvariant() switch
        {
            "google" => new GoogleAuthProvider(alias, tokenCacheDir),
            "microsoft" => new MicrosoftAuthProvider(alias, tokenCacheDir),
            _ => throw new InvalidOperationException(
                $"Unknown provider '{providerType}'. Supported: google, microsoft")
        };
    }

    /// <summary>
    /// Resolves which account alias to use. If an explicit alias is given, returns it.
    /// Otherwise falls back to the default. Throws if no accounts exist.
    /// </summary>
    public static string ResolveAlias(string? accountOption)
    {
        // An explicit alias is returned without checking the manifest; callers that need an entry
        // look it up and throw themselves.
        if (!string.IsNullOrEmpty(accountOption))
            return accountOption;

        var manifest = LoadManifest();

        // If there's a configured default, use it
        if (!string.IsNullOrEmpty(manifest.DefaultAccount) &&
            manifest.Accounts.ContainsKey(manifest.DefaultAccount))
            return manifest.DefaultAccount;

        // If exactly one account exists, it's unambiguous — use it
        if (manifest.Accounts.Count == 1)
            return manifest.Accounts.Keys.First();

        // Checked after the single-account case, so the only path left to the final throw is two
        // or more accounts with no usable default.
        if (manifest.Accounts.Count == 0)
            throw new InvalidOperationException(
                "No accounts configured. Run 'courier auth login --as <name>' to add one.");

        throw new InvalidOperationException(
            "Multiple accounts exist. Use --account <name> or set a default with 'courier auth default <name>'.");
    }

    /// <summary>
    /// Resolves the account for an operation. If only one account exists, it's
    /// unambiguous and returned automatically. With multiple accounts, a configured
    /// default is used; otherwise the user must specify --account.
    /// </summary>
    public static string RequireAccount(string? accountOption)
    {
        // Same outcome as ResolveAlias for every input; only the order of checks and the wording
        // of the multiple-account error differ.
        if (!string.IsNullOrEmpty(accountOption))
            return accountOption;

        var manifest = LoadManifest();

        // If exactly one account exists, it's unambiguous
        if (manifest.Accounts.Count == 1)
            return manifest.Accounts.Keys.First();

        if (manifest.Accounts.Count == 0)
            throw new InvalidOperationException(
                "No accounts configured. Run 'courier auth login --as <name>' to add one.");

        // Multiple accounts: use the configured default if there is one
        if (!string.IsNullOrEmpty(manifest.DefaultAccount) &&
            manifest.Accounts.ContainsKey(manifest.DefaultAccount))
            return manifest.DefaultAccount;

        // Multiple accounts, no explicit selection — require --account
        throw new InvalidOperationException(
            "Multiple accounts exist. Specify --account <name> for this operation.");
    }

    /// <summary>
    /// Gets the auth provider for the resolved account.
    /// </summary>
    public static IAuthProvider GetProvider(string? accountOption)
    {
        var alias = ResolveAlias(accountOption);
        // The manifest is read a second time here because ResolveAlias does not return it.
        var manifest = LoadManifest();

        // This catches an explicit --account value that names no configured account.
        if (!manifest.Accounts.TryGetValue(alias, out var entry))
            throw new InvalidOperationException($"Account '{alias}' not found.");

        return CreateProvider(entry.Provider, alias);
    }

    /// <summary>
    /// Gets the auth provider for the resolved account and ensures it's authenticated.
    /// </summary>
    public static async Task<IAuthProvider> GetAuthenticatedProviderAsync(
        string? accountOption, CancellationToken ct = default)
    {
        var provider = GetProvider(accountOption);
        await provider.AuthenticateAsync(ct);
        return provider;
    }

    /// <summary>
    /// Gets the auth provider for the required account.
    /// Uses <see cref="RequireAccount"/> instead of <see cref="ResolveAlias"/>.
    /// </summary>
    public static IAuthProvider GetProviderRequired(string? accountOption)
    {
        var alias = RequireAccount(accountOption);
        var manifest = LoadManifest();

        if (!manifest.Accounts.TryGetValue(alias, out var entry))
            throw new InvalidOperationException($"Account '{alias}' not found.");

        return CreateProvider(entry.Provider, alias);
    }

    /// <summary>
    /// Gets the auth provider for the required account and ensures it's authenticated.
    /// </summary>
    public static async Task<IAuthProvider> GetAuthenticatedProviderRequiredAsync(
        string? accountOption, CancellationToken ct = default)
    {
        var provider = GetProviderRequired(accountOption);
        await provider.AuthenticateAsync(ct);
        return provider;
    }

    /// <summary>
    /// Gets authenticated providers for all accounts (or a single account if specified).
    /// Returns a list of (alias, provider) tuples.
    /// </summary>
    public static async Task<List<(string Alias, IAuthProvider Provider)>> GetAllAuthenticatedProvidersAsync(
        string? accountOption, CancellationToken ct = default)
    {
        var manifest = LoadManifest();
        var result = new List<(string, IAuthProvider)>();

        // Given an explicit account, authentication failures are thrown to the caller rather than
        // swallowed as in the all-accounts branch.
        if (!string.IsNullOrEmpty(accountOption))
        {
            // Single account
            if (!manifest.Accounts.TryGetValue(accountOption, out var singleEntry))
                throw new InvalidOperationException($"Account '{accountOption}' not found.");

            var singleProvider = CreateProvider(singleEntry.Provider, accountOption);
            await singleProvider.AuthenticateAsync(ct);
            result.Add((accountOption, singleProvider));
        }
        else
        {
            // All accounts
            if (manifest.Accounts.Count == 0)
                throw new InvalidOperationException(
                    "No accounts configured. Run 'courier auth login --as <name>' to add one.");

            foreach (var (alias, entry) in manifest.Accounts)
            {
                // Any failure, unless the token is cancelled, only drops that account, so the result
                // can be empty even when accounts exist.
                try
                {
                    var provider = CreateProvider(entry.Provider, alias);
                    await provider.AuthenticateAsync(ct);
                    result.Add((alias, provider));
                }
                catch when (!ct.IsCancellationRequested)
                {
                    // Skip unauthenticated accounts in unified inbox
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Adds a new account to the manifest. If this is the first account, it becomes the default.
    /// </summary>
    public static void AddAccount(string alias, string provider, string? email = null)
    {
        var manifest = LoadManifest();

        // Adding an alias that already exists overwrites its entry, replacing the provider and the
        // email.
        manifest.Accounts[alias] = new AccountEntry
        {
            Provider = provider,
            Email = email
        };

        // First account becomes the default
        if (manifest.Accounts.Count == 1 || string.IsNullOrEmpty(manifest.DefaultAccount))
            manifest.DefaultAccount = alias;

        SaveManifest(manifest);
    }

    /// <summary>
    /// Removes an account from the manifest and deletes its token cache.
    /// </summary>
    public static void RemoveAccount(string alias)
    {
        var manifest = LoadManifest();

        // Alias lookup and the default check below both ignore case.
        if (!manifest.Accounts.Remove(alias))
            throw new InvalidOperationException($"Account '{alias}' not found.");

        // If this was the default, pick a new one
        if (string.Equals(manifest.DefaultAccount, alias, StringComparison.OrdinalIgnoreCase))
            manifest.DefaultAccount = manifest.Accounts.Keys.FirstOrDefault();

        // The manifest is saved before the token folder is deleted, so a failed delete leaves
        // files behind but never a manifest entry without tokens.
        SaveManifest(manifest);

        // Delete token cache
        var cacheDir = Path.Combine(TokensDir, alias);
        if (Directory.Exists(cacheDir))
            Directory.Delete(cacheDir, recursive: true);
    }

    /// <summary>
    /// Sets the default account.
    /// </summary>
    public static void SetDefault(string alias)
    {
        var manifest = LoadManifest();

        if (!manifest.Accounts.ContainsKey(alias))
            throw new InvalidOperationException($"Account '{alias}' not found.");

        manifest.DefaultAccount = alias;
        SaveManifest(manifest);
    }

    /// <summary>
    /// Updates the stored email address for an account.
    /// </summary>
    public static void UpdateEmail(string alias, string email)
    {
        var manifest = LoadManifest();

        if (!manifest.Accounts.TryGetValue(alias, out var entry))
            throw new InvalidOperationException($"Account '{alias}' not found.");

        entry.Email = email;
        SaveManifest(manifest);
    }

    /// <summary>
    /// One-time migration from legacy layout (flat files directly in tokens/)
    /// to the new multi-account layout (tokens/{alias}/).
    /// </summary>
    private static void MigrateIfNeeded()
    {
        // Once any manifest exists, legacy files left in tokens are never moved again.
        if (File.Exists(ManifestPath))
            return; // Already migrated or fresh install with manifest

        if (!Directory.Exists(TokensDir))
            return; // Fresh install, nothing to migrate

        // Legacy layout: files directly in tokens/
        var legacyFiles = Directory.GetFiles(TokensDir);
        // Only files directly inside tokens count; an existing per-alias folder with no loose
        // files does not trigger migration.
        if (legacyFiles.Length == 0)
            return;

        // Create the "default" account directory and move files there
        var defaultCacheDir = Path.Combine(TokensDir, "default");
        Directory.CreateDirectory(defaultCacheDir);

        foreach (var file in legacyFiles)
        {
            var destPath = Path.Combine(defaultCacheDir, Path.GetFileName(file));
            // File.Move throws if the destination already exists, which stops migration before the
            // manifest is written.
            File.Move(file, destPath);
        }

        // Create the manifest
        var manifest = new AccountManifest
        {
            DefaultAccount = "default",
            Accounts = { ["default"] = new AccountEntry { Provider = "google" } }
        };
        SaveManifest(manifest);
    }
}
