/*
 * Checks command-line rules that refuse a combination of options, each exiting with code 1 and an
 * Error line on stderr. It also checks how the reminder options of cal create reach the event
 * stored by the stub service, which is read back from its Store under a lock.
 */
using static CourierCli.Tests.Courier;

namespace CourierCli.Tests;

public class CommandRuleTests
{
    [Fact]
    public async Task MailListRefusesMixedOptions()
    {
        // A raw query combined with a structured filter is refused, and so is a relative --since
        // combined with absolute bounds.
        var query = await RunAsync("-a", "personal", "mail", "list", "-q", "from:bob", "--unread");
        Assert.Equal(1, query.Code);
        Assert.StartsWith("Error: Cannot combine --query with structured search options.", query.Err);

        var since = await RunAsync("-a", "personal", "mail", "list", "--since", "1w", "--before", "2026-03-01");
        Assert.Equal(1, since.Code);
        Assert.StartsWith("Error: Cannot combine --since with --after/--before.", since.Err);
    }

    [Fact]
    public async Task ReminderOptionsSetListedClearedOrDefaultReminders()
    {
        // Finds the event by title in the personal account's calendars, holding the Store lock so
        // the stub service does not change the list mid-read.
        ServiceStub.Event Created(string title)
        {
            lock (Store)
                return Store.Users.Single(u => u.Address == "ann@example.com").Calendars
                    .SelectMany(c => c.Events).Single(e => e.Summary == title);
        }
        Task<Run> Create(string title, params string[] options) => RunAsync(
            ["-a", "personal", "cal", "create", title, "--start", "2026-06-01 10:00", "--end", "2026-06-01 11:00", .. options]);

        await Create("Listed", "--reminder", "30", "--reminder", "1440");
        Assert.False(Created("Listed").UseDefaultReminders);
        Assert.Equal([30, 1440], Created("Listed").ReminderMinutes);

        // --no-reminder wins over a listed reminder: the event has no reminders and does not fall
        // back to the defaults either.
        await Create("Cleared", "--reminder", "30", "--no-reminder");
        Assert.False(Created("Cleared").UseDefaultReminders);
        Assert.Empty(Created("Cleared").ReminderMinutes);

        // Without any reminder option, the calendar's default reminders apply.
        await Create("Default");
        Assert.True(Created("Default").UseDefaultReminders);
    }
}
