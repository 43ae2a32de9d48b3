/*
 * Builds the command-line root with two global options and five subcommand groups, then parses the
 * arguments and returns the exit code of the command that was invoked.
 */
using CourierCli.Commands;
using System.CommandLine;

namespace CourierCli;

public static class Program
{
    /// <summary>
    /// These options are public static instances, so the same objects added globally below can be
    /// referenced outside Program when parsed values are read.
    /// </summary>
    public static readonly Option<string> OutputOption = new(
        ["--output", "-o"],
        "Output format: text, json, jsonl");

    public static readonly Option<string?> AccountOption = new(
        ["--account", "-a"],
        "Account alias to use");

    public static async Task<int> Main(string[] args)
    {
        var rootCommand = new RootCommand("Courier - Mail, Calendar, Chat, and Contacts from the command line");

        // Global options
        rootCommand.AddGlobalOption(OutputOption);
        rootCommand.AddGlobalOption(AccountOption);

        // Sub-commands
        rootCommand.AddCommand(AuthCommands.Build());
        rootCommand.AddCommand(MailCommands.Build());
        rootCommand.AddCommand(CalendarCommands.Build());
        rootCommand.AddCommand(ChatCommands.Build());
        rootCommand.AddCommand(ContactsCommands.Build());

        return await rootCommand.InvokeAsync(args);
    }
}
