/*
 * Checks AccountManager against a real accounts.json in the tests' config folder. It covers which
 * alias an operation resolves to, how add, remove and set-default keep the manifest's default,
 * which provider names are accepted, and how an old token layout is moved into the multi-account
 * layout. WithManifest swaps in a manifest for one test body and then restores whatever file was
 * there, so the accounts the other tests signed in survive. The last test goes through the command
 * line instead, and it resets the default to personal afterwards.
 */
using CourierCli.Abstractions;
using static CourierCli.Tests.Courier;

namespace CourierCli.Tests;

public class AccountManagerTests
{
    /// <summary>
    /// Sits in the config folder that Courier's module initializer points XDG_CONFIG_HOME at, so
    /// this one file also holds the accounts that the other tests depend on.
    /// </summary>
    private static readonly string ManifestPath = Path.Combine(ConfigDir, "accounts.json");

    /// <summary>Runs the body over the given manifest (none where null), then puts back the one there was.</summary>
    private static void WithManifest(string? json, Action body)
    {
        // Creates the folder first, so the read and the writes below work even before any sign-in
        // has made it.
        Directory.CreateDirectory(ConfigDir);
        // Keeps the text of the existing manifest, or null when there is none, so the finally
        // block can put it back unchanged.
        var saved = File.Exists(ManifestPath) ? File.ReadAllText(ManifestPath) : null;
        try
        {
            // Deleting first means a null json leaves no manifest at all. File.Delete does nothing
            // when the file is missing.
            File.Delete(ManifestPath);
            if (json != null)
                File.WriteAllText(ManifestPath, json);
            body();
        }
        finally
        {
            // This runs even when an assertion in the body throws, so a failing test still leaves
            // the shared manifest as it found it.
            File.Delete(ManifestPath);
            if (saved != null)
                File.WriteAllText(ManifestPath, saved);
        }
    }

    /// <summary>
    /// Two accounts and no defaultAccount: the case where an operation without --account is
    /// ambiguous.
    /// </summary>
    private const string TwoAccounts = """{"accounts": {"home": {"provider": "google"}, "office": {"provider": "microsoft"}}}""";

    [Fact]
    public void TheAccountForAnOperation()
    {
        WithManifest(TwoAccounts, () =>
        {
            Assert.Equal("office", AccountManager.ResolveAlias("office"));
            // With two accounts and no default, a null alias is an error rather than a pick of one
            // account.
            Assert.Contains("Multiple accounts exist. Use --account", Assert.Throws<InvalidOperationException>(() => AccountManager.ResolveAlias(null)).Message);
            Assert.Contains("Specify --account", Assert.Throws<InvalidOperationException>(() => AccountManager.RequireAccount(null)).Message);
            Assert.Contains("Account 'elsewhere' not found.", Assert.Throws<InvalidOperationException>(() => AccountManager.GetProvider("elsewhere")).Message);
        });
        // Inserts a defaultAccount key ahead of accounts, so a null alias now resolves to office
        // for the same two accounts.
        WithManifest(TwoAccounts.Replace("{\"accounts\"", "{\"defaultAccount\": \"office\", \"accounts\""), () =>
        {
            Assert.Equal("office", AccountManager.ResolveAlias(null));
            Assert.Equal("office", AccountManager.RequireAccount(null));
        });
        // One account with no provider field is used without needing a default, and its provider
        // comes out as Google.
        WithManifest("""{"accounts": {"home": {}}}""", () =>
        {
            Assert.Equal("home", AccountManager.RequireAccount(null));
            Assert.Equal("Google", AccountManager.GetProvider(null).ProviderName);
        });
        // With no manifest file, resolving and requiring both throw with the same "No accounts
        // configured." opening.
        WithManifest(null, () =>
        {
            Assert.StartsWith("No accounts configured.", Assert.Throws<InvalidOperationException>(() => AccountManager.ResolveAlias(null)).Message);
            Assert.StartsWith("No accounts configured.", Assert.Throws<InvalidOperationException>(() => AccountManager.RequireAccount(null)).Message);
        });
    }

    [Fact]
    public void AddRemoveAndDefaultKeepASensibleDefault()
    {
        WithManifest(null, () =>
        {
            // The first account added becomes the default, and adding a second does not move it.
            AccountManager.AddAccount("home", "google", "a@example.com");
            AccountManager.AddAccount("office", "microsoft");
            Assert.Equal("home", AccountManager.LoadManifest().DefaultAccount);

            // Aliases match regardless of case: OFFICE and Office both reach the stored office.
            // Removing the default account hands the default back to the remaining home.
            AccountManager.SetDefault("OFFICE");
            AccountManager.RemoveAccount("Office");
            var manifest = AccountManager.LoadManifest();
            Assert.Equal("home", manifest.DefaultAccount);
            Assert.Equal(["home"], manifest.Accounts.Keys);

            // Once removed, the alias is unknown to both calls.
            Assert.Throws<InvalidOperationException>(() => AccountManager.SetDefault("office"));
            Assert.Throws<InvalidOperationException>(() => AccountManager.RemoveAccount("office"));
        });
    }

    [Fact]
    public void AnUnknownProviderIsRefused()
    {
        // The provider name is checked when the provider is built, and the message lists the
        // supported names.
        var error = Assert.Throws<InvalidOperationException>(() => AccountManager.CreateProvider("yahoo", "x"));
        Assert.Equal("Unknown provider 'yahoo'. Supported: google, microsoft", error.Message);
        // Provider names also match regardless of case.
        Assert.Equal("Microsoft", AccountManager.CreateProvider("Microsoft", "x").ProviderName);
    }

    [Fact]
    public void AnOldSingleAccountTokenLayoutMovesToDefault()
    {
        // A token file lying directly in tokens, with no manifest, is the older single-account
        // layout.
        var tokens = Path.Combine(ConfigDir, "tokens");
        Directory.CreateDirectory(tokens);
        File.WriteAllText(Path.Combine(tokens, "legacy-token"), "t");
        try
        {
            WithManifest(null, () =>
            {
                // Loading the manifest performs the migration: it creates an account named default
                // with provider google and moves the token file into tokens/default.
                var manifest = AccountManager.LoadManifest();
                Assert.Equal("default", manifest.DefaultAccount);
                Assert.Equal("google", manifest.Accounts["default"].Provider);
                Assert.True(File.Exists(Path.Combine(tokens, "default", "legacy-token")));
                Assert.False(File.Exists(Path.Combine(tokens, "legacy-token")));
            });
        }
        finally
        {
            // Cleans up the place the token file ended in, so later tests see neither the loose
            // file nor a default folder.
            File.Delete(Path.Combine(tokens, "legacy-token"));
            Directory.Delete(Path.Combine(tokens, "default"), true);
        }
    }

    [Fact]
    public async Task AccountNamesIgnoreCaseAfterTheManifestIsRead()
    {
        try
        {
            // The alias is typed in capitals; the confirmation echoes it as given, while status
            // lists the stored lower-case alias with the default mark.
            Assert.Equal("Default account set to 'WORK'.", (await RunAsync("auth", "default", "WORK")).Out.Trim());
            Assert.Contains("  work (default) [microsoft]", (await RunAsync("auth", "status")).Out);
            Assert.Contains("Calendar (primary)", (await RunAsync("--account", "WORK", "cal", "list")).Out);
        }
        finally
        {
            // Puts personal back as the default, which later status checks expect when no
            // --account is given.
            await RunAsync("auth", "default", "personal");
        }
    }
}
