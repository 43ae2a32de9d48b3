/*
 * Builds the "mail" command tree for a System.CommandLine app, with subcommands to list, read,
 * send, reply, show labels and drafts, trash, delete and download attachments. Each handler reads
 * the shared Program.OutputOption and its own options from the parse result, resolves accounts
 * through AccountManager, calls an IMailService and prints through OutputFormatter. The list,
 * labels and drafts commands query every account returned for the --account value and tag each
 * item with that account's alias, while the commands that act on one message resolve a single
 * required account. Every handler catches any exception, prints its message as an error and sets
 * exit code 1, so failures surface as a clean error line rather than a stack trace.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using CourierCli.Abstractions;
using CourierCli.Helpers;
using CourierCli.Models;
using CourierCli.Output;

namespace CourierCli.Commands;

public static class MailCommands
{
    /// <summary>
    /// Each call creates new option, argument and command objects, so the returned tree shares no
    /// state with earlier calls.
    /// </summary>
    public static Command Build()
    {
        var mailCommand = new Command("mail", "Mail operations");

        mailCommand.AddCommand(BuildList());
        mailCommand.AddCommand(BuildRead());
        mailCommand.AddCommand(BuildSend());
        mailCommand.AddCommand(BuildReply());
        mailCommand.AddCommand(BuildLabels());
        mailCommand.AddCommand(BuildDrafts());
        mailCommand.AddCommand(BuildTrash());
        mailCommand.AddCommand(BuildDelete());
        mailCommand.AddCommand(BuildAttachment());

        return mailCommand;
    }

    /// <summary>
    /// Resolves every authenticated provider for the --account value and pairs each provider's
    /// alias with a new mail service; the order of this list is the order in which accounts are
    /// queried and their results are appended.
    /// </summary>
    private static async Task<List<(string Alias, IMailService Service)>> CreateAllServicesAsync(
        InvocationContext ctx, CancellationToken ct
    )
    {
        var account = ctx.ParseResult.GetValueForOption(Program.AccountOption);
        var authProviders = await AccountManager.GetAllAuthenticatedProvidersAsync(account, ct);
        return authProviders.Select(p => (p.Alias, p.Provider.CreateMailService())).ToList();
    }

    /// <summary>
    /// Resolves a single provider for the --account value; callers invoke it inside their try
    /// block, so any exception it raises is reported through WriteError with exit code 1.
    /// </summary>
    private static async Task<IMailService> CreateServiceAsync(
        InvocationContext ctx, CancellationToken ct
    )
    {
        var account = ctx.ParseResult.GetValueForOption(Program.AccountOption);
        var authProvider = await AccountManager.GetAuthenticatedProviderRequiredAsync(account, ct);
        return authProvider.CreateMailService();
    }

    private static Command BuildList()
    {
        var queryOpt = new Option<string?>(
            aliases: ["-q", "--query"],
            description: "Raw provider-specific query"
        );

        // The limit is passed to each account's service separately and the merged results are
        // never trimmed, so with three accounts and the default of 20 the command can print up to
        // 60 entries.
        var maxOpt = new Option<int>(
            aliases: ["-n", "--max"],
            description: "Max results to return",
            getDefaultValue: () => 20
        );

        // Mutually exclusive with --after and --before; the handler enforces this before any
        // account is contacted.
        var sinceOpt = new Option<string?>(
            "--since",
            "Relative date filter (e.g. 1d, 2d, 1w, 2w, 1m)"
        );
        var afterOpt = new Option<string?>(
            "--after",
            "Absolute start date (inclusive, e.g. 2026-02-25)"
        );
        var beforeOpt = new Option<string?>(
            "--before",
            "Absolute end date (exclusive, e.g. 2026-03-01)"
        );
        var fromOpt = new Option<string?>("--from", "Sender email or name");
        var toOpt = new Option<string?>("--to", "Recipient email or name");
        var subjectOpt = new Option<string?>("--subject", "Subject text search");
        var searchOpt = new Option<string?>(
            "--search",
            "Full-text search across body, subject, sender"
        );
        var unreadOpt = new Option<bool>("--unread", "Only unread messages");
        var hasAttachmentsOpt = new Option<bool>(
            "--has-attachments",
            "Only messages with attachments"
        );

        var command = new Command("list", "List emails");
        command.AddOption(queryOpt);
        command.AddOption(maxOpt);
        command.AddOption(sinceOpt);
        command.AddOption(afterOpt);
        command.AddOption(beforeOpt);
        command.AddOption(fromOpt);
        command.AddOption(toOpt);
        command.AddOption(subjectOpt);
        command.AddOption(searchOpt);
        command.AddOption(unreadOpt);
        command.AddOption(hasAttachmentsOpt);

        // Validation runs before any account is resolved, so a bad option combination fails fast
        // without touching any provider.
        command.SetHandler(async (InvocationContext ctx) =>
        {
            var mode = OutputFormatter.ParseMode(
                ctx.ParseResult.GetValueForOption(Program.OutputOption)
            );
            var query = ctx.ParseResult.GetValueForOption(queryOpt);
            var maxResults = ctx.ParseResult.GetValueForOption(maxOpt);

            var since = ctx.ParseResult.GetValueForOption(sinceOpt);
            var after = ctx.ParseResult.GetValueForOption(afterOpt);
            var before = ctx.ParseResult.GetValueForOption(beforeOpt);
            var from = ctx.ParseResult.GetValueForOption(fromOpt);
            var to = ctx.ParseResult.GetValueForOption(toOpt);
            var subject = ctx.ParseResult.GetValueForOption(subjectOpt);
            var search = ctx.ParseResult.GetValueForOption(searchOpt);
            var unread = ctx.ParseResult.GetValueForOption(unreadOpt);
            var hasAttachments = ctx.ParseResult.GetValueForOption(hasAttachmentsOpt);

            // String options count as set whenever they are non-null, so even an empty value such
            // as --from "" selects the structured search path; the two flags count only when true.
            var hasStructuredOptions =
                since != null
                || after != null
                || before != null
                || from != null
                || to != null
                || subject != null
                || search != null
                || unread
                || hasAttachments;

            // Validation
            if (query != null && hasStructuredOptions)
            {
                OutputFormatter.WriteError(
                    "Cannot combine --query with structured search options. Use either --query or structured options (--since, --from, etc.)."
                );
                ctx.ExitCode = 1;
                return;
            }

            // BuildSearchFilter would let --after silently replace the start time computed from
            // --since, so the combination is rejected instead; --since with only --before is also
            // refused.
            if (since != null && (after != null || before != null))
            {
                OutputFormatter.WriteError(
                    "Cannot combine --since with --after/--before. Use either --since or --after/--before."
                );
                ctx.ExitCode = 1;
                return;
            }

            try
            {
                var ct = ctx.GetCancellationToken();
                var services = await CreateAllServicesAsync(ctx, ct);
                var results = new List<(string Alias, EmailSummary Email)>();

                // Structured options go through SearchMessagesAsync with a provider-neutral
                // filter, otherwise the raw query goes to ListMessagesAsync; a plain "mail list"
                // therefore calls ListMessagesAsync(null, 20) on each account.
                if (hasStructuredOptions)
                {
                    var filter = BuildSearchFilter(
                        since,
                        after,
                        before,
                        from,
                        to,
                        subject,
                        search,
                        unread,
                        hasAttachments,
                        maxResults
                    );

                    // Accounts are queried one after another, and nothing is printed until all of
                    // them answer, so an exception from any account abandons the results already
                    // gathered and only the error is shown.
                    foreach (var (alias, service) in services)
                    {
                        var messages = await service.SearchMessagesAsync(filter);
                        results.AddRange(messages.Select(m => (alias, m)));
                    }
                }
                else
                {
                    foreach (var (alias, service) in services)
                    {
                        var messages = await service.ListMessagesAsync(query, maxResults);
                        results.AddRange(messages.Select(m => (alias, m)));
                    }
                }

                // With one account the alias is dropped and a plain list is printed; with zero or
                // several accounts the grouped writer receives the alias-tagged pairs, which for
                // zero accounts is an empty list.
                if (services.Count == 1)
                    OutputFormatter.WriteList(results.Select(r => r.Email).ToList(), mode);
                else
                    OutputFormatter.WriteGroupedList(results, mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }

    /// <summary>
    /// Turns the parsed option strings into a MailSearchFilter; date strings are parsed here, so a
    /// malformed date throws from DateTimeHelpers and is reported by the list handler's catch
    /// block.
    /// </summary>
    private static MailSearchFilter BuildSearchFilter(
        string? since,
        string? after,
        string? before,
        string? from,
        string? to,
        string? subject,
        string? search,
        bool unread,
        bool hasAttachments,
        int maxResults
    )
    {
        DateTime? afterDate = null;
        DateTime? beforeDate = null;

        // The parsed span is subtracted from the current UTC time, so a span of two days starts
        // the window exactly 48 hours before now rather than at a midnight.
        if (since != null)
        {
            var duration = DateTimeHelpers.ParseDuration(since);
            afterDate = DateTime.UtcNow - duration;
        }

        // Assigned after the --since result and would overwrite it; the handler's validation keeps
        // the two from arriving together.
        if (after != null)
            afterDate = DateTimeHelpers.ParseDate(after);

        if (before != null)
            beforeDate = DateTimeHelpers.ParseDate(before);

        // The boolean flags map false to null, meaning no filter on that property, so omitting
        // --unread returns read and unread mail alike instead of only read mail.
        return new MailSearchFilter
        {
            From = from,
            To = to,
            Subject = subject,
            After = afterDate,
            Before = beforeDate,
            IsUnread = unread ? true : null,
            Search = search,
            HasAttachments = hasAttachments ? true : null,
            MaxResults = maxResults,
        };
    }

    /// <summary>
    /// Reads one message from the single resolved account and prints it whole in the chosen output
    /// mode.
    /// </summary>
    private static Command BuildRead()
    {
        var command = new Command("read", "Read an email");
        var idArg = new Argument<string>("id", "Message ID");
        command.AddArgument(idArg);

        command.SetHandler(async ctx =>
        {
            var mode = OutputFormatter.ParseMode(
                ctx.ParseResult.GetValueForOption(Program.OutputOption)
            );
            var id = ctx.ParseResult.GetValueForArgument(idArg);

            try
            {
                var service = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                var message = await service.GetMessageAsync(id);
                OutputFormatter.WriteSingle(message, mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }

    /// <summary>
    /// The parser rejects a send without --to, --subject or --body before the handler runs, which
    /// is why the handler applies the null-forgiving operator to those three values.
    /// </summary>
    private static Command BuildSend()
    {
        var command = new Command("send", "Send an email");
        var toOpt = new Option<string>("--to", "Recipient email") { IsRequired = true };
        var subjectOpt = new Option<string>("--subject", "Email subject") { IsRequired = true };
        var bodyOpt = new Option<string>("--body", "Email body") { IsRequired = true };
        var ccOpt = new Option<string?>("--cc", "CC recipients");
        var bccOpt = new Option<string?>("--bcc", "BCC recipients");
        var attachOpt = new Option<string[]>("--attach", "Attachment file paths");

        command.AddOption(toOpt);
        command.AddOption(subjectOpt);
        command.AddOption(bodyOpt);
        command.AddOption(ccOpt);
        command.AddOption(bccOpt);
        command.AddOption(attachOpt);

        command.SetHandler(async ctx =>
        {
            var mode = OutputFormatter.ParseMode(
                ctx.ParseResult.GetValueForOption(Program.OutputOption)
            );
            var to = ctx.ParseResult.GetValueForOption(toOpt)!;
            var subject = ctx.ParseResult.GetValueForOption(subjectOpt)!;
            var body = ctx.ParseResult.GetValueForOption(bodyOpt)!;
            var cc = ctx.ParseResult.GetValueForOption(ccOpt);
            var bcc = ctx.ParseResult.GetValueForOption(bccOpt);
            var attach = ctx.ParseResult.GetValueForOption(attachOpt);

            try
            {
                var service = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                // Recipients and CC/BCC are passed through as the raw strings typed by the user;
                // attachment paths go along as given, without being read or checked here.
                var request = new SendMessageRequest(to, subject, body, cc, bcc, attach);
                var id = await service.SendMessageAsync(request);
                // The confirmation includes the identifier the service returns for the sent
                // message.
                OutputFormatter.WriteConfirmation($"Message sent. ID: {id}", mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }

    /// <summary>
    /// Replies through the single resolved account; the message id must belong to that account,
    /// since only one service is created.
    /// </summary>
    private static Command BuildReply()
    {
        var command = new Command("reply", "Reply to an email");
        var idArg = new Argument<string>("id", "Message ID to reply to");
        var bodyOpt = new Option<string>("--body", "Reply body") { IsRequired = true };

        command.AddArgument(idArg);
        command.AddOption(bodyOpt);

        command.SetHandler(async ctx =>
        {
            var mode = OutputFormatter.ParseMode(
                ctx.ParseResult.GetValueForOption(Program.OutputOption)
            );
            var id = ctx.ParseResult.GetValueForArgument(idArg);
            var body = ctx.ParseResult.GetValueForOption(bodyOpt)!;

            try
            {
                var service = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                // The service builds the reply from the original message id and returns the id of
                // the new message, which is echoed back to the user.
                var newId = await service.ReplyToMessageAsync(id, body);
                OutputFormatter.WriteConfirmation($"Reply sent. ID: {newId}", mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }

    /// <summary>
    /// Collects labels from every resolved account and prints them in the same single-or-grouped
    /// layout as the list command.
    /// </summary>
    private static Command BuildLabels()
    {
        var command = new Command("labels", "List all labels");

        command.SetHandler(async ctx =>
        {
            var mode = OutputFormatter.ParseMode(
                ctx.ParseResult.GetValueForOption(Program.OutputOption)
            );

            try
            {
                var ct = ctx.GetCancellationToken();
                var services = await CreateAllServicesAsync(ctx, ct);
                var results = new List<(string Alias, LabelInfo Label)>();

                foreach (var (alias, service) in services)
                {
                    var labels = await service.ListLabelsAsync();
                    results.AddRange(labels.Select(l => (alias, l)));
                }

                // One account prints bare labels; otherwise each label is shown under the alias of
                // the account it came from.
                if (services.Count == 1)
                    OutputFormatter.WriteList(results.Select(r => r.Label).ToList(), mode);
                else
                    OutputFormatter.WriteGroupedList(results, mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }

    /// <summary>
    /// Collects drafts from every resolved account, following the same fan-out and layout rules as
    /// labels and list.
    /// </summary>
    private static Command BuildDrafts()
    {
        var command = new Command("drafts", "List drafts");

        command.SetHandler(async ctx =>
        {
            var mode = OutputFormatter.ParseMode(
                ctx.ParseResult.GetValueForOption(Program.OutputOption)
            );

            try
            {
                var ct = ctx.GetCancellationToken();
                var services = await CreateAllServicesAsync(ctx, ct);
                var results = new List<(string Alias, DraftSummary Draft)>();

                foreach (var (alias, service) in services)
                {
                    var drafts = await service.ListDraftsAsync();
                    results.AddRange(drafts.Select(d => (alias, d)));
                }

                if (services.Count == 1)
                    OutputFormatter.WriteList(results.Select(r => r.Draft).ToList(), mode);
                else
                    OutputFormatter.WriteGroupedList(results, mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }

    /// <summary>
    /// Moves one message to the trash of the single resolved account; the confirmation repeats the
    /// id the user gave.
    /// </summary>
    private static Command BuildTrash()
    {
        var command = new Command("trash", "Move email to trash");
        var idArg = new Argument<string>("id", "Message ID");
        command.AddArgument(idArg);

        command.SetHandler(async ctx =>
        {
            var mode = OutputFormatter.ParseMode(
                ctx.ParseResult.GetValueForOption(Program.OutputOption)
            );
            var id = ctx.ParseResult.GetValueForArgument(idArg);

            try
            {
                var service = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                await service.TrashMessageAsync(id);
                OutputFormatter.WriteConfirmation($"Message {id} moved to trash.", mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }

    /// <summary>
    /// Deletes one message permanently through the single resolved account, running immediately
    /// with no confirmation prompt.
    /// </summary>
    private static Command BuildDelete()
    {
        var command = new Command("delete", "Permanently delete email");
        var idArg = new Argument<string>("id", "Message ID");
        command.AddArgument(idArg);

        command.SetHandler(async ctx =>
        {
            var mode = OutputFormatter.ParseMode(
                ctx.ParseResult.GetValueForOption(Program.OutputOption)
            );
            var id = ctx.ParseResult.GetValueForArgument(idArg);

            try
            {
                var service = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                await service.DeleteMessageAsync(id);
                OutputFormatter.WriteConfirmation($"Message {id} permanently deleted.", mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }

    /// <summary>
    /// Downloads one attachment to disk, taking its name from the message metadata unless
    /// --out-file is given, and never overwriting an existing file.
    /// </summary>
    private static Command BuildAttachment()
    {
        var command = new Command("attachment", "Download an attachment");
        var msgIdArg = new Argument<string>("message-id", "Message ID");
        var attIdArg = new Argument<string>("attachment-id", "Attachment ID");
        var outDirOpt = new Option<string?>(
            aliases: ["--out-dir"],
            description: "Output directory (default: current)"
        );
        var outFileOpt = new Option<string?>(
            aliases: ["--out-file"],
            description: "Output filename (overrides original filename)"
        );

        command.AddArgument(msgIdArg);
        command.AddArgument(attIdArg);
        command.AddOption(outDirOpt);
        command.AddOption(outFileOpt);

        command.SetHandler(async ctx =>
        {
            var mode = OutputFormatter.ParseMode(
                ctx.ParseResult.GetValueForOption(Program.OutputOption)
            );
            var msgId = ctx.ParseResult.GetValueForArgument(msgIdArg);
            var attId = ctx.ParseResult.GetValueForArgument(attIdArg);
            // Without --out-dir the file goes to the process's current working directory.
            var outDir = ctx.ParseResult.GetValueForOption(outDirOpt) ?? ".";
            var outFile = ctx.ParseResult.GetValueForOption(outFileOpt);

            try
            {
                var svc = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                // The full message is fetched only to look up the attachment's original filename
                // in its attachment list.
                var msg = await svc.GetMessageAsync(msgId);
                var att = msg.Attachments.FirstOrDefault(a => a.AttachmentId == attId);
                // Path.GetFileName strips any directory part from the provider's filename, so a
                // name such as "../x" or "a/b.txt" cannot write outside the output directory. An
                // explicit --out-file is used as given and is not stripped. When the attachment id
                // matches no entry in the message, att is null, and the name falls back to
                // "attachment"; so does a name that is empty or ends with a separator.
                var filename = outFile ?? (Path.GetFileName(att?.Filename) is { Length: > 0 } name ? name : "attachment");
                // The attachment data is requested even when no entry in the message matched
                // attId, and it is downloaded before the output directory is created, so a failed
                // download leaves no new directory behind.
                var data = await svc.GetAttachmentAsync(msgId, attId);

                // Ensure directory exists
                Directory.CreateDirectory(outDir);

                // Picks a free name in the output directory instead of overwriting, so saving the
                // same attachment twice yields a second, numbered copy.
                var outPath = GetUniqueFilePath(outDir, filename);
                await File.WriteAllBytesAsync(outPath, data);
                // The confirmation reports the final path, which may differ from the requested
                // name, along with the byte count written.
                OutputFormatter.WriteConfirmation($"Saved: {outPath} ({data.Length} bytes)", mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });

        return command;
    }

    /// <summary>
    /// Returns the combined path when nothing exists there; otherwise it tries numbered variants
    /// from 1 upward until one is free. For example, if "report.pdf" and "report (1).pdf" both
    /// exist, the result is "report (2).pdf".
    /// </summary>
    private static string GetUniqueFilePath(string directory, string filename)
    {
        // Path.Combine returns the second part unchanged when it is rooted, so an absolute
        // --out-file ignores the output directory.
        var path = Path.Combine(directory, filename);
        if (!File.Exists(path))
            return path;

        // Only the last extension is split off, so "archive.tar.gz" becomes "archive.tar (1).gz",
        // and a name without an extension such as "notes" becomes "notes (1)".
        var nameWithoutExt = Path.GetFileNameWithoutExtension(filename);
        var ext = Path.GetExtension(filename);
        var counter = 1;

        while (true)
        {
            // The counter starts at 1 on every call and rises by one for each taken name, so the
            // first free number is the one chosen.
            path = Path.Combine(directory, $"{nameWithoutExt} ({counter}){ext}");
            if (!File.Exists(path))
                return path;
            counter++;
        }
    }
}
