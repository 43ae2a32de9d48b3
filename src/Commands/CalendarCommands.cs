/*
 * Builds the "cal" command tree for the CLI with System.CommandLine. Each subcommand declares its
 * own options and installs a handler that reads the shared output option, gets calendar services
 * through AccountManager, calls the service and writes the result through OutputFormatter. The
 * read commands (list, today, week, events) fan out over every authenticated account matching the
 * account option and tag each result with that account's alias. The write commands (create,
 * update, delete, quick) work against the single provider from the "Required" lookup. Errors
 * thrown inside a handler's try block are printed with WriteError and set exit code 1 instead of
 * propagating.
 */
using System.CommandLine;
using CourierCli.Abstractions;
using CourierCli.Helpers;
using CourierCli.Output;

namespace CourierCli.Commands;

/// <summary>
/// Static factory with no state; each Build call produces new Command and Option instances, so
/// nothing is shared between invocations except Program's global options.
/// </summary>
public static class CalendarCommands
{
    /// <summary>
    /// Creates the "cal" parent command and attaches the eight subcommands; the parent has no
    /// handler of its own.
    /// </summary>
    public static Command Build()
    {
        var cal = new Command("cal", "Calendar operations");

        cal.AddCommand(BuildList());
        cal.AddCommand(BuildToday());
        cal.AddCommand(BuildWeek());
        cal.AddCommand(BuildEvents());
        cal.AddCommand(BuildCreate());
        cal.AddCommand(BuildUpdate());
        cal.AddCommand(BuildDelete());
        cal.AddCommand(BuildQuick());

        return cal;
    }

    /// <summary>
    /// Reads the global account option, which may be null when omitted, and pairs each returned
    /// provider's alias with a fresh calendar service. The list can hold zero, one or several
    /// entries, and callers use its Count to choose between flat and grouped output.
    /// </summary>
    private static async Task<List<(string Alias, ICalendarService Service)>> CreateAllServicesAsync(System.CommandLine.Invocation.InvocationContext ctx, CancellationToken ct)
    {
        var account = ctx.ParseResult.GetValueForOption(Program.AccountOption);
        var providers = await AccountManager.GetAllAuthenticatedProvidersAsync(account, ct);
        return providers.Select(p => (p.Alias, p.Provider.CreateCalendarService())).ToList();
    }

    /// <summary>
    /// Single-account variant used by the write commands; any exception from the lookup or service
    /// creation lands in the calling handler's catch block.
    /// </summary>
    private static async Task<ICalendarService> CreateServiceAsync(System.CommandLine.Invocation.InvocationContext ctx, CancellationToken ct)
    {
        var account = ctx.ParseResult.GetValueForOption(Program.AccountOption);
        var provider = await AccountManager.GetAuthenticatedProviderRequiredAsync(account, ct);
        return provider.CreateCalendarService();
    }

    private static Command BuildList()
    {
        var cmd = new Command("list", "List calendars");
        cmd.SetHandler(async (ctx) =>
        {
            // The mode is parsed before the try block so the same value drives both the success
            // output and the list or grouped formatting below.
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            try
            {
                var services = await CreateAllServicesAsync(ctx, ctx.GetCancellationToken());
                var results = new List<(string, Models.CalendarInfo)>();
                // Accounts are queried one after another, so results stay in provider order, with
                // every calendar of one account before the next account's.
                foreach (var (alias, svc) in services)
                {
                    var cals = await svc.ListCalendarsAsync();
                    results.AddRange(cals.Select(c => (alias, c)));
                }

                // Exactly one account gives a flat list without aliases. Zero or several give the
                // grouped form; for example, accounts "work" and "home" with three calendars each
                // yield six (alias, calendar) pairs grouped by alias.
                if (services.Count == 1)
                {
                    OutputFormatter.WriteList(results.Select(r => r.Item2).ToList(), mode);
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

    private static Command BuildToday()
    {
        var cmd = new Command("today", "Today's events");
        var calendarOpt = new Option<string?>(
            name: "--calendar",
            description: "Calendar ID (from 'cal list'; omit to query all calendars)");
        cmd.AddOption(calendarOpt);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            // Null when --calendar is omitted, which makes GetEventsAcrossCalendarsAsync query
            // every calendar of each account.
            var calendarFilter = ctx.ParseResult.GetValueForOption(calendarOpt);
            try
            {
                var services = await CreateAllServicesAsync(ctx, ctx.GetCancellationToken());
                // The range is computed once, so every account is queried with the same start and
                // end.
                var (start, end) = DateTimeHelpers.GetTodayRange();
                var results = new List<(string, Models.EventSummary)>();
                foreach (var (alias, svc) in services)
                {
                    var events = await GetEventsAcrossCalendarsAsync(svc, start, end, calendarFilter);
                    results.AddRange(events.Select(e => (alias, e)));
                }

                // Same rule as "list": one account prints plain event summaries, any other count
                // prints them grouped by alias.
                if (services.Count == 1)
                {
                    OutputFormatter.WriteList(results.Select(r => r.Item2).ToList(), mode);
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

    private static Command BuildWeek()
    {
        var cmd = new Command("week", "This week's events");
        var calendarOpt = new Option<string?>(
            name: "--calendar",
            description: "Calendar ID (from 'cal list'; omit to query all calendars)");
        cmd.AddOption(calendarOpt);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            var calendarFilter = ctx.ParseResult.GetValueForOption(calendarOpt);
            try
            {
                var services = await CreateAllServicesAsync(ctx, ctx.GetCancellationToken());
                // Only the range differs from "today"; collection, merging and output are
                // identical.
                var (start, end) = DateTimeHelpers.GetWeekRange();
                var results = new List<(string, Models.EventSummary)>();
                foreach (var (alias, svc) in services)
                {
                    var events = await GetEventsAcrossCalendarsAsync(svc, start, end, calendarFilter);
                    results.AddRange(events.Select(e => (alias, e)));
                }

                if (services.Count == 1)
                {
                    OutputFormatter.WriteList(results.Select(r => r.Item2).ToList(), mode);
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

    private static Command BuildEvents()
    {
        var cmd = new Command("events", "Events in a date range");
        // IsRequired makes the parser reject the command before the handler runs when --from or
        // --to is missing.
        var fromOpt = new Option<string>("--from", "Start date (e.g. 2026-02-28)") { IsRequired = true };
        var toOpt = new Option<string>("--to", "End date (e.g. 2026-03-07)") { IsRequired = true };
        var calendarOpt = new Option<string?>(
            name: "--calendar",
            description: "Calendar ID (from 'cal list'; omit to query all calendars)");
        cmd.AddOption(fromOpt);
        cmd.AddOption(toOpt);
        cmd.AddOption(calendarOpt);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            // The option is required, so a value is always present here and the null-forgiving
            // operator only satisfies the nullable analysis.
            var from = ctx.ParseResult.GetValueForOption(fromOpt)!;
            var to = ctx.ParseResult.GetValueForOption(toOpt)!;
            var calendarFilter = ctx.ParseResult.GetValueForOption(calendarOpt);
            try
            {
                var services = await CreateAllServicesAsync(ctx, ctx.GetCancellationToken());
                // Parsing happens inside the try block after the accounts are resolved, so a
                // malformed date is reported through WriteError with exit code 1.
                var start = DateTimeHelpers.ParseDate(from);
                var end = DateTimeHelpers.ParseDate(to);
                var results = new List<(string, Models.EventSummary)>();
                foreach (var (alias, svc) in services)
                {
                    var events = await GetEventsAcrossCalendarsAsync(svc, start, end, calendarFilter);
                    results.AddRange(events.Select(e => (alias, e)));
                }

                if (services.Count == 1)
                {
                    OutputFormatter.WriteList(results.Select(r => r.Item2).ToList(), mode);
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

    private static Command BuildCreate()
    {
        var cmd = new Command("create", "Create a calendar event");
        var titleArg = new Argument<string>("title", "Event title");
        var startOpt = new Option<string>("--start", "Start datetime (e.g. '2026-02-28 14:00')") { IsRequired = true };
        var endOpt = new Option<string>("--end", "End datetime (e.g. '2026-02-28 15:00')") { IsRequired = true };
        var locationOpt = new Option<string?>("--location", "Event location");
        var descOpt = new Option<string?>("--description", "Event description");
        // Repeatable option; each --attendees occurrence adds one address to the array passed
        // straight to CreateEventAsync.
        var attendeesOpt = new Option<string[]>("--attendees", "Attendee email address (repeatable for multiple attendees)");
        var calendarOpt = new Option<string?>("--calendar", "Calendar ID (from 'cal list'; defaults to primary)");
        // Repeatable integer option: "--reminder 30 --reminder 1440" yields [30, 1440].
        // ResolveReminders combines it with --no-reminder.
        var reminderOpt = new Option<int[]>("--reminder", "Reminder minutes before event (repeatable, e.g. --reminder 30 --reminder 1440)");
        var noReminderOpt = new Option<bool>("--no-reminder", "Disable reminders");
        cmd.AddArgument(titleArg);
        cmd.AddOption(startOpt);
        cmd.AddOption(endOpt);
        cmd.AddOption(locationOpt);
        cmd.AddOption(descOpt);
        cmd.AddOption(attendeesOpt);
        cmd.AddOption(calendarOpt);
        cmd.AddOption(reminderOpt);
        cmd.AddOption(noReminderOpt);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            var title = ctx.ParseResult.GetValueForArgument(titleArg);
            var startStr = ctx.ParseResult.GetValueForOption(startOpt)!;
            var endStr = ctx.ParseResult.GetValueForOption(endOpt)!;
            var location = ctx.ParseResult.GetValueForOption(locationOpt);
            var desc = ctx.ParseResult.GetValueForOption(descOpt);
            var attendees = ctx.ParseResult.GetValueForOption(attendeesOpt);
            // Unlike the read commands, an omitted --calendar means the "primary" calendar here
            // rather than all calendars.
            var calendarId = ctx.ParseResult.GetValueForOption(calendarOpt) ?? "primary";
            // Resolved before the try block; the result is the three-way value described at
            // ResolveReminders and goes unchanged into CreateEventAsync.
            var reminders = ResolveReminders(ctx, reminderOpt, noReminderOpt);
            try
            {
                var svc = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                var start = DateTimeHelpers.ParseDate(startStr);
                var end = DateTimeHelpers.ParseDate(endStr);
                var created = await svc.CreateEventAsync(title, start, end, location, desc, attendees, calendarId, reminders);

                // Text mode prints only a one-line confirmation with the link. Other modes
                // serialize the full created event.
                if (mode == OutputMode.Text)
                {
                    OutputFormatter.WriteConfirmation($"Event created: {created.HtmlLink}", mode);
                }
                else
                {
                    OutputFormatter.WriteSingle(created, mode);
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

    private static Command BuildUpdate()
    {
        var cmd = new Command("update", "Update a calendar event");
        var idArg = new Argument<string>("id", "Event ID");
        var titleOpt = new Option<string?>("--title", "New title");
        // Every field option is nullable, and an omitted option is passed as null to
        // UpdateEventAsync.
        var startOpt = new Option<string?>("--start", "New start datetime");
        var endOpt = new Option<string?>("--end", "New end datetime");
        var locationOpt = new Option<string?>("--location", "New location");
        var descOpt = new Option<string?>("--description", "New description");
        var calendarOpt = new Option<string?>("--calendar", "Calendar ID (from 'cal list'; defaults to primary)");
        var reminderOpt = new Option<int[]>("--reminder", "Reminder minutes before event (repeatable, e.g. --reminder 30 --reminder 1440)");
        var noReminderOpt = new Option<bool>("--no-reminder", "Disable reminders");
        cmd.AddArgument(idArg);
        cmd.AddOption(titleOpt);
        cmd.AddOption(startOpt);
        cmd.AddOption(endOpt);
        cmd.AddOption(locationOpt);
        cmd.AddOption(descOpt);
        cmd.AddOption(calendarOpt);
        cmd.AddOption(reminderOpt);
        cmd.AddOption(noReminderOpt);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            var id = ctx.ParseResult.GetValueForArgument(idArg);
            var title = ctx.ParseResult.GetValueForOption(titleOpt);
            var startStr = ctx.ParseResult.GetValueForOption(startOpt);
            var endStr = ctx.ParseResult.GetValueForOption(endOpt);
            var location = ctx.ParseResult.GetValueForOption(locationOpt);
            var desc = ctx.ParseResult.GetValueForOption(descOpt);
            var calendarId = ctx.ParseResult.GetValueForOption(calendarOpt) ?? "primary";
            var reminders = ResolveReminders(ctx, reminderOpt, noReminderOpt);
            try
            {
                var svc = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                // Only supplied times are parsed. For example, giving just --end "2026-03-01
                // 10:00" passes start as null and end as the parsed DateTime.
                var start = startStr != null ? DateTimeHelpers.ParseDate(startStr) : (DateTime?)null;
                var end = endStr != null ? DateTimeHelpers.ParseDate(endStr) : (DateTime?)null;
                var updated = await svc.UpdateEventAsync(id, title, start, end, location, desc, calendarId, reminders);

                // Same output split as "create": text mode shows a one-line confirmation with the
                // link, and other modes serialize the updated event.
                if (mode == OutputMode.Text)
                {
                    OutputFormatter.WriteConfirmation($"Event updated: {updated.HtmlLink}", mode);
                }
                else
                {
                    OutputFormatter.WriteSingle(updated, mode);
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

    private static Command BuildDelete()
    {
        var cmd = new Command("delete", "Delete a calendar event");
        var idArg = new Argument<string>("id", "Event ID");
        var calendarOpt = new Option<string?>("--calendar", "Calendar ID (from 'cal list'; defaults to primary)");
        cmd.AddArgument(idArg);
        cmd.AddOption(calendarOpt);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            var id = ctx.ParseResult.GetValueForArgument(idArg);
            // The event ID is resolved inside this calendar, which defaults to "primary" when
            // --calendar is omitted.
            var calendarId = ctx.ParseResult.GetValueForOption(calendarOpt) ?? "primary";
            try
            {
                var svc = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                await svc.DeleteEventAsync(id, calendarId);
                // Deletion returns no event, so every mode receives a confirmation message, and
                // WriteConfirmation gets the mode to format it.
                OutputFormatter.WriteConfirmation($"Event {id} deleted.", mode);
            }
            catch (Exception ex)
            {
                OutputFormatter.WriteError(ex.Message);
                ctx.ExitCode = 1;
            }
        });
        return cmd;
    }

    private static Command BuildQuick()
    {
        var cmd = new Command("quick", "Quick add event from natural language");
        var textArg = new Argument<string>("text", "Natural language event description (e.g. 'Lunch at noon tomorrow')");
        var calendarOpt = new Option<string?>("--calendar", "Calendar ID (from 'cal list'; defaults to primary)");
        cmd.AddArgument(textArg);
        cmd.AddOption(calendarOpt);

        cmd.SetHandler(async (ctx) =>
        {
            var mode = OutputFormatter.ParseMode(ctx.ParseResult.GetValueForOption(Program.OutputOption));
            var text = ctx.ParseResult.GetValueForArgument(textArg);
            var calendarId = ctx.ParseResult.GetValueForOption(calendarOpt) ?? "primary";
            try
            {
                var svc = await CreateServiceAsync(ctx, ctx.GetCancellationToken());
                // The natural-language text is passed unparsed; the title and times come back from
                // the service in the returned event.
                var created = await svc.QuickAddAsync(text, calendarId);

                if (mode == OutputMode.Text)
                {
                    // Text mode also shows the summary returned by the service, because the
                    // command itself never supplied a title.
                    OutputFormatter.WriteConfirmation($"Event created: {created.Summary} - {created.HtmlLink}", mode);
                }
                else
                {
                    OutputFormatter.WriteSingle(created, mode);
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

    /// <summary>
    /// With a filter, one query against that calendar, with no de-duplication. Without one, the
    /// method lists the calendars and queries each in turn, keeping only the first event with a
    /// given ID. For example, calendar A returning [e1, e2] and B returning [e2, e3] gives [e1, e2,
    /// e3]. The seen set is local to one call, so identical IDs from different accounts are all
    /// kept.
    /// </summary>
    private static async Task<List<Models.EventSummary>> GetEventsAcrossCalendarsAsync(ICalendarService svc, DateTime start, DateTime end, string? calendarFilter)
    {
        if (calendarFilter != null)
        {
            return await svc.GetEventsAsync(start, end, calendarId: calendarFilter);
        }

        var calendars = await svc.ListCalendarsAsync();
        // Keyed by event ID only, so the surviving copy is the one from whichever calendar
        // ListCalendarsAsync returned first.
        var seen = new HashSet<string>();
        var all = new List<Models.EventSummary>();
        foreach (var cal in calendars)
        {
            var events = await svc.GetEventsAsync(start, end, calendarId: cal.Id);
            foreach (var e in events)
            {
                // HashSet.Add returns false for an ID already recorded, which skips the duplicate.
                if (seen.Add(e.Id))
                {
                    all.Add(e);
                }
            }
        }
        return all;
    }

    /// <summary>
    /// Produces a three-way result: --no-reminder gives an empty list, one or more --reminder
    /// values give those values, and neither gives null, which passes no reminder choice to the
    /// service.
    /// </summary>
    private static IReadOnlyList<int>? ResolveReminders(System.CommandLine.Invocation.InvocationContext ctx, Option<int[]> reminderOpt, Option<bool> noReminderOpt)
    {
        var noReminder = ctx.ParseResult.GetValueForOption(noReminderOpt);
        var reminderMins = ctx.ParseResult.GetValueForOption(reminderOpt);
        // --no-reminder wins over any --reminder values, so "--no-reminder --reminder 30" still
        // yields an empty list. The property pattern treats both a null and an empty array as "not
        // given" and turns them into null.
        return noReminder ? Array.Empty<int>() : reminderMins is { Length: > 0 } ? reminderMins : null;
    }
}
