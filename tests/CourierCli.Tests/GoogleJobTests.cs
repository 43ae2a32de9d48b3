/*
 * Runs each Google mail, calendar, chat and contacts command through the command line as the
 * signed-in personal account. Each test checks the printed text, JSON or exit code against the
 * data the stub service was seeded with. Because the tests share that data, the ones that write
 * either clean up after themselves or find their own items by subject or id. Ids come from
 * FirstIdAsync over a jsonl listing. A few tests also read the work account's mailbox to see that
 * sent mail arrived.
 */
using static CourierCli.Tests.Courier;

namespace CourierCli.Tests;

/// <summary>Each Google job once, as a user runs it, against the stand-in.</summary>
public class GoogleJobTests
{
    /// <summary>
    /// Prefixes -a personal, so each command runs on the Google account rather than on whatever the
    /// default is.
    /// </summary>
    private static Task<Run> Personal(params string[] args) => RunAsync(["-a", "personal", .. args]);

    [Fact]
    public async Task SignInShowsStatusSetsDefaultAndSignsOut()
    {
        // The typed address answers the sign-in prompt from standard input.
        var login = await RunWithInputAsync("bob@example.com\n", "auth", "login", "--as", "second");
        Assert.Contains("Authenticated 'second' as bob@example.com", login.Out);

        Assert.Contains("  second [google] - authenticated as bob@example.com", (await RunAsync("auth", "status")).Out);
        Assert.Equal(0, (await RunAsync("auth", "default", "second")).Code);
        Assert.Contains("  second (default) [google]", (await RunAsync("auth", "status")).Out);

        // Logout removes the account from status and deletes its token folder, and personal is the
        // default again.
        Assert.Contains("Logged out 'second'.", (await RunAsync("auth", "logout", "second")).Out);
        var status = await RunAsync("auth", "status");
        Assert.DoesNotContain("second", status.Out);
        Assert.Contains("  personal (default) [google]", status.Out);
        Assert.False(Directory.Exists(Path.Combine(ConfigDir, "tokens", "second")));
    }

    [Fact]
    public async Task SignInWithAnUnknownAddressFails()
    {
        // An address the stub service does not know makes the token request fail with
        // invalid_grant, and the failed sign-in leaves no account behind.
        var login = await RunWithInputAsync("nobody@example.com\n", "auth", "login", "--as", "nobody");
        Assert.Equal(1, login.Code);
        Assert.Contains("invalid_grant", login.Err);
        Assert.DoesNotContain("nobody", (await RunAsync("auth", "status")).Out);
    }

    [Fact]
    public async Task MailListTakesARawQuery()
    {
        // -q passes Gmail search syntax through as given.
        var list = await Personal("mail", "list", "-q", "from:bob");
        Assert.Contains("Subject: Quarterly report", list.Out);
        Assert.DoesNotContain("Lunch", list.Out);
    }

    [Fact]
    public async Task MailListTakesStructuredFilters()
    {
        // Unread, attachment and date filters combine. The second listing matches nothing and
        // shows that an empty result prints "No results."
        var list = await Personal("mail", "list", "--unread", "--has-attachments", "--after", "2026-03-01", "--before", "2026-03-03");
        Assert.Contains("Subject: Quarterly report", list.Out);
        Assert.DoesNotContain("Lunch", list.Out);
        Assert.Contains("No results.", (await Personal("mail", "list", "--from", "max", "--subject", "Lunch", "--unread")).Out);
    }

    [Fact]
    public async Task MailReadShowsBodyAndAttachments()
    {
        // Takes the id from a jsonl listing, so the test does not depend on the ids the stub
        // service chose.
        var id = await FirstIdAsync("-a", "personal", "mail", "list", "--subject", "Quarterly");
        var read = await Personal("mail", "read", id);
        Assert.Contains("From: Bob Baker <bob@example.com>", read.Out);
        // Each attachment line gives the name, type, size and the attachment id that mail
        // attachment takes, and the body is printed last.
        Assert.Contains("report.txt (text/plain, 14 B) id:att0", read.Out);
        Assert.EndsWith("The quarterly report is attached." + Environment.NewLine, read.Out);
    }

    [Fact]
    public async Task MailSendDeliversWithTheAttachment()
    {
        var file = Path.Combine(Root, "agenda.txt");
        File.WriteAllText(file, "1. Budget");
        // The file to attach is written under Root, the tests' temporary folder.
        var send = await Personal("mail", "send", "--to", "max@example.org", "--subject", "Agenda", "--body", "See attached", "--attach", file);
        Assert.StartsWith("Message sent. ID: ", send.Out);

        // The sender sees the copy under in:sent, and the work account receives the message with
        // the attachment, checked through its own mail read.
        Assert.Contains("Agenda", (await Personal("mail", "list", "-q", "in:sent subject:Agenda")).Out);
        var id = await FirstIdAsync("-a", "work", "mail", "list", "--search", "Agenda");
        var received = await RunAsync("-a", "work", "mail", "read", id);
        Assert.Contains("agenda.txt", received.Out);
        Assert.Contains("See attached", received.Out);
    }

    [Fact]
    public async Task MailReplyAnswersTheSenderInTheSameThread()
    {
        var id = await FirstIdAsync("-a", "personal", "mail", "list", "-q", "subject:Lunch");
        // Keeps the original's thread id to compare with the reply's.
        var thread = (await Personal("-o", "json", "mail", "read", id)).Json.GetProperty("threadId").GetString();
        var reply = await Personal("mail", "reply", id, "--body", "Noon works");
        // Cuts the new message id off the confirmation line after its fixed prefix.
        var replyId = reply.Out.Trim()["Reply sent. ID: ".Length..];

        var sent = (await Personal("-o", "json", "mail", "read", replyId)).Json;
        Assert.Equal(thread, sent.GetProperty("threadId").GetString());
        // The reply's subject gains one Re: prefix, and the reply is delivered to the work account
        // too.
        Assert.Equal("Re: Lunch on Friday?", sent.GetProperty("subject").GetString());
        Assert.Contains("Noon works", (await RunAsync("-a", "work", "mail", "list", "--subject", "Re: Lunch")).Out);
    }

    [Fact]
    public async Task MailLabelsAndDrafts()
    {
        var labels = await Personal("mail", "labels");
        // Labels print as id, name and type columns, covering both user and system labels.
        Assert.Matches(@"Label_1\s+Projects\s+user", labels.Out);
        Assert.Matches(@"INBOX\s+INBOX\s+system", labels.Out);

        var drafts = await Personal("mail", "drafts");
        Assert.Contains("To: Bob Baker <bob@example.com>", drafts.Out);
        Assert.Contains("Subject: Draft reply", drafts.Out);
    }

    [Fact]
    public async Task MailTrashAndDelete()
    {
        // Sends a message to the account itself, so trashing and deleting touch no seeded message.
        await Personal("mail", "send", "--to", "ann@example.com", "--subject", "Old news", "--body", "x");
        var id = await FirstIdAsync("-a", "personal", "mail", "list", "-q", "in:inbox subject:\"Old news\"");

        // Trash keeps the message reachable under in:trash. Delete removes it for good, so a later
        // read exits with 1.
        Assert.Contains($"Message {id} moved to trash.", (await Personal("mail", "trash", id)).Out);
        Assert.DoesNotContain(id, (await Personal("mail", "list", "--subject", "Old news")).Out);
        Assert.Contains(id, (await Personal("mail", "list", "-q", "in:trash")).Out);

        Assert.Contains($"Message {id} permanently deleted.", (await Personal("mail", "delete", id)).Out);
        Assert.Equal(1, (await Personal("mail", "read", id)).Code);
    }

    [Fact]
    public async Task MailAttachmentIsSavedWithoutOverwriting()
    {
        var id = await FirstIdAsync("-a", "personal", "mail", "list", "--subject", "Quarterly");
        var dir = Path.Combine(Root, "downloads");
        // Saving the same attachment twice into one folder gives the second copy "(1)" before its
        // extension instead of overwriting the first.
        Assert.Contains("report.txt (14 bytes)", (await Personal("mail", "attachment", id, "att0", "--out-dir", dir)).Out);
        Assert.Contains("report (1).txt", (await Personal("mail", "attachment", id, "att0", "--out-dir", dir)).Out);
        Assert.Equal("Revenue is up.", File.ReadAllText(Path.Combine(dir, "report (1).txt")));
    }

    [Fact]
    public async Task CalListShowsEveryCalendar()
    {
        // cal list shows each calendar with its id and marks the primary one.
        var list = await Personal("cal", "list");
        Assert.Contains("Ann Archer (primary)", list.Out);
        Assert.Contains("id:family", list.Out);
    }

    [Fact]
    public async Task CalTodayAndWeek()
    {
        // Both today and week include the seeded event dated today. NEXTWEEK is eight days ahead,
        // so it falls outside even the current Monday-to-Monday week.
        var today = await Personal("cal", "today");
        Assert.Contains("Today sync", today.Out);
        Assert.DoesNotContain("Next week review", today.Out);

        var week = await Personal("cal", "week");
        Assert.Contains("Today sync", week.Out);
        Assert.DoesNotContain("Next week review", week.Out);
    }

    [Fact]
    public async Task CalEventsSpansCalendarsOrTakesOne()
    {
        // Without --calendar, events come from every calendar; with it, only from the named one.
        var all = await Personal("cal", "events", "--from", "2026-03-01", "--to", "2026-03-08");
        Assert.Contains("Board meeting", all.Out);
        Assert.Contains("Dinner", all.Out);

        var family = await Personal("cal", "events", "--from", "2026-03-01", "--to", "2026-03-08", "--calendar", "family");
        Assert.DoesNotContain("Board meeting", family.Out);
        Assert.Contains("Dinner", family.Out);
    }

    [Fact]
    public async Task CalCreateUpdateAndDelete()
    {
        // JSON output supplies the new event's id for the later steps.
        var created = (await Personal("-o", "json", "cal", "create", "Kick-off", "--start", "2026-04-01 10:00",
            "--end", "2026-04-01 11:00", "--location", "HQ", "--attendees", "bob@example.com")).Json;
        var id = created.GetProperty("id").GetString()!;
        Assert.Equal("HQ", created.GetProperty("location").GetString());

        // The update renames the event and moves it a day later, while the location set at
        // creation stays.
        var update = await Personal("cal", "update", id, "--title", "Kick-off (moved)", "--start", "2026-04-02 10:00", "--end", "2026-04-02 11:00");
        Assert.StartsWith("Event updated: https://", update.Out);
        var events = await Personal("cal", "events", "--from", "2026-04-01", "--to", "2026-04-03");
        Assert.Contains("Summary: Kick-off (moved)", events.Out);
        Assert.Contains("When: 2026-04-02 10:00 - 11:00", events.Out);
        Assert.Contains("Location: HQ", events.Out);

        // After delete, the same range lists nothing.
        Assert.Contains($"Event {id} deleted.", (await Personal("cal", "delete", id)).Out);
        Assert.Contains("No results.", (await Personal("cal", "events", "--from", "2026-04-01", "--to", "2026-04-03")).Out);
    }

    [Fact]
    public async Task CalQuickReadsTheText()
    {
        // The stub service splits the text into a title and a time. "tomorrow at noon" is compared
        // in local time.
        var quick = await Personal("-o", "json", "cal", "quick", "Lunch with Bob tomorrow at noon");
        Assert.Equal("Lunch with Bob", quick.Json.GetProperty("summary").GetString());
        Assert.Equal(DateTime.Today.AddDays(1).AddHours(12), quick.Json.GetProperty("start").GetDateTimeOffset().LocalDateTime);

        // Text with no time in it is refused with exit code 1.
        var refused = await Personal("cal", "quick", "Lunch with Bob");
        Assert.Equal(1, refused.Code);
    }

    [Fact]
    public async Task ChatAndContactsOnAGoogleAccount()
    {
        // Chat is unsupported on a Google account and exits with 1, while a contacts search with
        // no match still succeeds.
        var chat = await Personal("chat", "list");
        Assert.Equal(1, chat.Code);
        Assert.Contains("Provider 'Google' does not support chat.", chat.Err);

        var contacts = await Personal("contacts", "search", "lee");
        Assert.Equal(0, contacts.Code);
        Assert.Contains("No results.", contacts.Out);
    }
}
