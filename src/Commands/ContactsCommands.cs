/*
 * Searches for people on every authenticated account, or on the single account named by --account,
 * and prints the merged matches. Providers without a contacts service are skipped silently, and
 * each match is tagged with its account alias. The output is a flat list when only one account is
 * involved and grouped by alias otherwise.
 */
using System.CommandLine;
using CourierCli.Abstractions;
using CourierCli.Models;
using CourierCli.Output;

namespace CourierCli.Commands;

public static class ContactsCommands
{
    public static Command Build()
    {
        var contactsCmd = new Command("contacts", "People search across providers");
        contactsCmd.AddCommand(BuildSearch());
        return contactsCmd;
    }

    private static Command BuildSearch()
    {
        var cmd = new Command("search", "Search for people by name or email");

        var queryArg = new Argument<string>("query", "Search query (name, email, etc.)");
        cmd.AddArgument(queryArg);

        // Passed separately to each provider, so the merged total can exceed it. For example,
        // three accounts with -n 10 are each asked for 10.
        var countOpt = new Option<int>(["-n", "--count"], () => 10, "Max results");
        cmd.AddOption(countOpt);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            string query = ctx.ParseResult.GetValueForArgument(queryArg);
            int count = ctx.ParseResult.GetValueForOption(countOpt);
            string? accountOpt = ctx.ParseResult.GetValueForOption(Program.AccountOption);
            var ct = ctx.GetCancellationToken();

            try
            {
                var providers = await AccountManager.GetAllAuthenticatedProvidersAsync(accountOpt, ct);

                var results = new List<(string alias, PersonInfo person)>();
                // Providers are queried one after another. An exception from any one provider
                // reaches the catch below and discards the results already gathered.
                foreach (var (alias, provider) in providers)
                {
                    var contacts = provider.CreateContactsService();
                    if (contacts == null) continue;

                    var people = await contacts.SearchPeopleAsync(query, count);
                    results.AddRange(people.Select(p => (alias, p)));
                }

                // Fires only when there are no providers, since no providers means no results.
                // Accounts that exist but support no contacts service, or have no matches, fall
                // through and print an empty list.
                if (results.Count == 0 && providers.Count == 0)
                {
                    OutputFormatter.WriteError("No authenticated accounts found.");
                    ctx.ExitCode = 1;
                    return;
                }

                // With an explicit account or exactly one provider, every result shares one alias,
                // so the alias is dropped and only the people are printed.
                if (accountOpt != null || providers.Count == 1)
                {
                    OutputFormatter.WriteList(results.Select(r => r.person).ToList(), mode);
                }
                else
                {
                    OutputFormatter.WriteGroupedList(results, mode);
                }
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return cmd;
    }
}
