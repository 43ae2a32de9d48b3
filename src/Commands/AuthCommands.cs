/*
 * Builds the "auth" command tree for a System.CommandLine CLI, with login, logout, status and
 * default subcommands. Each handler reads the shared output option, works through AccountManager
 * and a provider it creates, and reports through OutputFormatter. Every handler catches any
 * exception, prints its message as an error and sets exit code 1 rather than letting it escape.
 * Login and logout keep the manifest in step with provider state: login registers an account only
 * after the provider calls succeed, and logout removes an entry only after the provider logout
 * returns.
 */
using System.CommandLine;
using CourierCli.Abstractions;
using CourierCli.Output;

namespace CourierCli.Commands;

public static class AuthCommands
{
    /// <summary>
    /// Every handler reads Program.OutputOption from its parse result, so that option is expected
    /// to be available where this command is attached.
    /// </summary>
    public static Command Build()
    {
        var authCommand = new Command("auth", "Manage authentication");

        authCommand.AddCommand(BuildLogin());
        authCommand.AddCommand(BuildLogout());
        authCommand.AddCommand(BuildStatus());
        authCommand.AddCommand(BuildDefault());

        return authCommand;
    }

    private static Command BuildLogin()
    {
        var command = new Command("login", "Authenticate an account (opens browser)");
        var aliasOpt = new Option<string>("--as", "Account alias (e.g. work, personal)") { IsRequired = true };
        // When --provider is omitted the value is "google"; the string is passed to CreateProvider
        // as given.
        var providerOpt = new Option<string>("--provider", () => "google", "Provider type (google, microsoft)");
        command.AddOption(aliasOpt);
        command.AddOption(providerOpt);

        command.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption)!);
            var alias = ctx.ParseResult.GetValueForOption(aliasOpt)!;
            var providerType = ctx.ParseResult.GetValueForOption(providerOpt)!;

            try
            {
                OutputFormatter.WriteStatus($"Authenticating account '{alias}' ({providerType})...");
                var provider = AccountManager.CreateProvider(providerType, alias);
                await provider.ForceLoginAsync(ctx.GetCancellationToken());
                // Status is read after the forced login only to obtain the email for the manifest;
                // a null email is recorded as null and shown as "unknown" in the confirmation.
                var (_, email) = await provider.GetStatusAsync();

                // Register in manifest
                AccountManager.AddAccount(alias, providerType, email);

                OutputFormatter.WriteConfirmation($"Authenticated '{alias}' as {email ?? "unknown"}", mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }

    private static Command BuildLogout()
    {
        var command = new Command("logout", "Revoke authentication and delete local tokens");
        // An omitted alias arrives as null, and ResolveAlias turns it into a concrete alias before
        // the manifest lookup.
        var aliasArg = new Argument<string?>("alias", () => null, "Account alias (uses default if omitted)");
        command.AddArgument(aliasArg);

        command.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption)!);
            var aliasInput = ctx.ParseResult.GetValueForArgument(aliasArg);

            try
            {
                var alias = AccountManager.ResolveAlias(aliasInput);

                // Get the provider type from manifest
                var manifest = AccountManager.LoadManifest();
                // The manifest entry supplies the provider type, so logout builds the same kind of
                // provider the account was registered with; an unknown alias throws here and
                // leaves the manifest untouched.
                if (!manifest.Accounts.TryGetValue(alias, out var entry))
                    throw new InvalidOperationException($"Account '{alias}' not found.");

                var provider = AccountManager.CreateProvider(entry.Provider, alias);
                // If LogoutAsync throws, RemoveAccount below is skipped and the manifest entry
                // stays in place.
                await provider.LogoutAsync();

                // Remove from manifest
                AccountManager.RemoveAccount(alias);

                OutputFormatter.WriteConfirmation($"Logged out '{alias}'.", mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }

    private static Command BuildStatus()
    {
        var command = new Command("status", "Show authentication status for all accounts");

        command.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption)!);

            try
            {
                var manifest = AccountManager.LoadManifest();

                // With no accounts, text mode prints a hint while other modes still emit an empty
                // list, so structured output keeps the same shape as the non-empty case.
                if (manifest.Accounts.Count == 0)
                {
                    if (mode == OutputMode.Text)
                        Console.Out.WriteLine("No accounts configured. Run 'courier auth login --as <name>' to add one.");
                    else
                        OutputFormatter.WriteList(Array.Empty<object>(), mode);
                    return;
                }

                var statuses = new List<object>();
                // Accounts are queried one at a time; a failing status call ends the loop through
                // the catch, and any text lines already written stay on the console.
                foreach (var (alias, entry) in manifest.Accounts)
                {
                    var provider = AccountManager.CreateProvider(entry.Provider, alias);
                    var (isAuthenticated, email) = await provider.GetStatusAsync();
                    // The default match ignores case, so alias "Work" with default "work" is
                    // tagged as default.
                    var isDefault = string.Equals(alias, manifest.DefaultAccount, StringComparison.OrdinalIgnoreCase);

                    // Update stored email if it changed
                    if (isAuthenticated && email != null && email != entry.Email)
                        AccountManager.UpdateEmail(alias, email);

                    // Text mode writes one line per account as it goes, while other modes collect
                    // anonymous objects and write them all at once after the loop.
                    if (mode == OutputMode.Text)
                    {
                        var tag = isDefault ? " (default)" : "";
                        // For example, alias work, default, provider google and not authenticated
                        // prints "  work (default) [google] - not authenticated".
                        var state = isAuthenticated ? $"authenticated as {email}" : "not authenticated";
                        Console.Out.WriteLine($"  {alias}{tag} [{entry.Provider}] - {state}");
                    }
                    else
                    {
                        statuses.Add(new { alias, provider = entry.Provider, authenticated = isAuthenticated, email, isDefault });
                    }
                }

                if (mode != OutputMode.Text)
                    OutputFormatter.WriteList(statuses, mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }

    private static Command BuildDefault()
    {
        var command = new Command("default", "Set the default account");
        var aliasArg = new Argument<string>("alias", "Account alias to set as default");
        command.AddArgument(aliasArg);

        // This handler is synchronous because SetDefault is not awaited; any exception SetDefault
        // throws is printed and sets exit code 1.
        command.SetHandler(ctx =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption)!);
            var alias = ctx.ParseResult.GetValueForArgument(aliasArg)!;

            try
            {
                AccountManager.SetDefault(alias);
                OutputFormatter.WriteConfirmation($"Default account set to '{alias}'.", mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }
}
