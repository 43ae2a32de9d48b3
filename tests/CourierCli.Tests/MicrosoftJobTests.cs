/*
 * Runs each Microsoft mail, calendar, chat and contacts command as the signed-in work account and
 * checks the output against the stub service's seeded data, including mail exchanged with the
 * Google account. Tests that create items delete them or find them by subject, since the seeded
 * data is shared. The last test runs without --account to show that listings span both accounts.
 * Text output groups them by alias, and JSON and jsonl tag each item with an account field.
 */
using System.Text.Json;
using static CourierCli.Tests.Courier;

namespace CourierCli.Tests;

/// <summary>Each Microsoft job once, as a user runs it, against the stand-in.</summary>
public class MicrosoftJobTests
{
    /// <summary>
    /// Each command here gets -a work in front.
    /// </summary>
    private static Task<Run> Work(params string[] args) => RunAsync(["-a", "work", .. args]);

    [Fact]
    public async Task SignInWithADeviceCode()
    {
        // No input is given: the device-code sign-in prints its prompt on stderr and completes
        // against the stub service. The extra account is then signed out.
        var login = await RunAsync("auth", "login", "--as", "office", "--provider", "microsoft");
        Assert.Contains("enter the code", login.Err);
        Assert.Contains("Authenticated 'office' as max@example.org", login.Out);
        Assert.Contains("  office [microsoft] - authenticated as max@example.org", (await RunAsync("auth", "status")).Out);
        Assert.Equal(0, (await RunAsync("auth", "logout", "office")).Code);
    }

    [Fact]
    public async Task MailListTakesARawFilter()
    {
        // -q passes an OData filter expression through as given, where a Google account takes
        // Gmail search syntax.
        var list = await Work("mail", "list", "-q", "isRead eq false");
        Assert.Contains("Subject: Design review", list.Out);
        Assert.DoesNotContain("Budget", list.Out);
    }

    [Fact]
    public async Task MailListTakesStructuredFiltersAndTextSearch()
    {
        // --from and --has-attachments narrow the list to the Design review message.
        var filtered = await Work("mail", "list", "--from", "lee@example.org", "--has-attachments");
        Assert.Contains("Design review", filtered.Out);
        Assert.DoesNotContain("Budget", filtered.Out);

        // Filters and text together: the text is matched on the fetched messages.
        var mixed = await Work("mail", "list", "--from", "lee@example.org", "--subject", "budget");
        Assert.Contains("Budget", mixed.Out);
        Assert.DoesNotContain("Design review", mixed.Out);

        // --search alone matches a word that the Budget message contains but the Design review one
        // does not.
        var searched = await Work("mail", "list", "--search", "figures");
        Assert.Contains("Budget", searched.Out);
        Assert.DoesNotContain("Design review", searched.Out);

        // --after is local time: 14:30 in Berlin is 13:30 UTC, before the 14:00 UTC message.
        var zone = Environment.GetEnvironmentVariable("TZ");
        // Clearing the cached zone data makes TimeZoneInfo.Local read TZ again, and the finally
        // block restores both the variable and the cache.
        Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
        TimeZoneInfo.ClearCachedData();
        try
        {
            Assert.Contains("Design review", (await Work("mail", "list", "--after", "2026-03-02 14:30")).Out);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public async Task MailReadAndAttachment()
    {
        var id = await FirstIdAsync("-a", "work", "mail", "list", "--subject", "Design");
        var read = await Work("mail", "read", id);
        Assert.Contains("From: Lee Lopez <lee@example.org>", read.Out);
        // The attachment line has the same shape as on Google: name, type, size and attachment id.
        Assert.Contains("design.md (text/markdown, 8 B) id:att0", read.Out);
        Assert.Contains("The design notes are attached.", read.Out);

        var file = Path.Combine(Root, "ms-downloads", "notes.md");
        // --out-file sets the saved file's name inside --out-dir.
        Assert.Contains("(8 bytes)", (await Work("mail", "attachment", id, "att0", "--out-dir", Path.GetDirectoryName(file)!, "--out-file", "notes.md")).Out);
        Assert.Equal("# Design", File.ReadAllText(file));
        // A name that ends with a separator leaves no file name, so the fallback one is used.
        Assert.Contains("attachment (5 bytes)", (await Work("mail", "attachment", id, "att1", "--out-dir", Path.GetDirectoryName(file)!)).Out);
    }

    [Fact]
    public async Task MailSendReachesAGoogleRecipient()
    {
        // Sends to the Google account with a cc, then reads the sent copy back by the id on the
        // confirmation line.
        var send = await Work("mail", "send", "--to", "ann@example.com", "--cc", "lee@example.org", "--subject", "Roadmap", "--body", "Draft roadmap");
        var id = send.Out.Trim()["Message sent. ID: ".Length..];

        var sent = (await Work("-o", "json", "mail", "read", id)).Json;
        Assert.Equal("Roadmap", sent.GetProperty("subject").GetString());
        // In JSON, cc holds the display name and the address as one string.
        Assert.Contains("Lee Lopez <lee@example.org>", sent.GetProperty("cc").GetString());
        // The Google account receives the message, found there with Gmail search syntax.
        Assert.Contains("Draft roadmap", (await RunAsync("-a", "personal", "mail", "list", "-q", "subject:Roadmap")).Out);
    }

    [Fact]
    public async Task MailReplyGoesToTheSender()
    {
        var id = await FirstIdAsync("-a", "work", "mail", "list", "--subject", "Budget");
        // The confirmation is expected to show the id of the message replied to. The sent reply is
        // then found by the subject RE: Budget.
        Assert.Contains($"Reply sent. ID: {id}", (await Work("mail", "reply", id, "--body", "Approved")).Out);
        var sent = await Work("mail", "list", "-q", "subject eq 'RE: Budget'");
        Assert.Contains("Snippet: Approved", sent.Out);
    }

    [Fact]
    public async Task MailFoldersAndDrafts()
    {
        // Folders stand in the place of labels here and are listed by well-known name and display
        // name.
        Assert.Matches(@"deleteditems\s+Deleted Items", (await Work("mail", "labels")).Out);
        var drafts = await Work("mail", "drafts");
        Assert.Contains("Subject: Review notes", drafts.Out);
        Assert.Contains("To: Lee Lopez <lee@example.org>", drafts.Out);
    }

    [Fact]
    public async Task MailTrashAndDelete()
    {
        // Sends to the work account's own address, so the new unread Stale message is the one
        // trashed and deleted.
        await Work("mail", "send", "--to", "max@example.org", "--subject", "Stale", "--body", "x");
        var id = await FirstIdAsync("-a", "work", "mail", "list", "-q", "isRead eq false and subject eq 'Stale'");

        Assert.Contains("moved to trash", (await Work("mail", "trash", id)).Out);
        // Lists up to 50 messages, and the trashed one is not among them.
        Assert.DoesNotContain(id, (await Work("mail", "list", "-n", "50")).Out);

        Assert.Contains("permanently deleted", (await Work("mail", "delete", id)).Out);
        Assert.Equal(1, (await Work("mail", "read", id)).Code);
    }

    [Fact]
    public async Task CalListTodayWeekAndEvents()
    {
        Assert.Contains("Calendar (primary)", (await Work("cal", "list")).Out);

        var today = await Work("cal", "today");
        Assert.Contains("Today standup", today.Out);
        Assert.DoesNotContain("Next week retro", today.Out);
        Assert.DoesNotContain("Next week retro", (await Work("cal", "week")).Out);
        Assert.Contains("Today standup", (await Work("cal", "week")).Out);

        // The fixed range holds the seeded Planning event but not the standup dated today.
        var events = await Work("cal", "events", "--from", "2026-03-01", "--to", "2026-03-08");
        Assert.Contains("Planning", events.Out);
        Assert.DoesNotContain("Today standup", events.Out);
    }

    [Fact]
    public async Task CalCreateUpdateDeleteAndQuick()
    {
        // In JSON, attendees come back as a list of addresses.
        var created = (await Work("-o", "json", "cal", "create", "Workshop", "--start", "2026-05-04 09:00",
            "--end", "2026-05-04 12:00", "--location", "Lab", "--attendees", "lee@example.org")).Json;
        var id = created.GetProperty("id").GetString()!;
        Assert.Equal("lee@example.org", created.GetProperty("attendees")[0].GetString());

        // Updating only the title and end keeps the start and location given at creation.
        Assert.Equal(0, (await Work("cal", "update", id, "--title", "Workshop II", "--end", "2026-05-04 13:00")).Code);
        var events = await Work("cal", "events", "--from", "2026-05-04", "--to", "2026-05-05");
        Assert.Contains("Summary: Workshop II", events.Out);
        Assert.Contains("When: 2026-05-04 09:00 - 13:00", events.Out);
        Assert.Contains("Location: Lab", events.Out);

        Assert.Contains($"Event {id} deleted.", (await Work("cal", "delete", id)).Out);
        Assert.Contains("No results.", (await Work("cal", "events", "--from", "2026-05-04", "--to", "2026-05-05")).Out);

        // Natural-language creation is refused on Microsoft with exit code 1.
        var quick = await Work("cal", "quick", "Lunch tomorrow at noon");
        Assert.Equal(1, quick.Code);
        Assert.Contains("does not support natural language", quick.Err);
    }

    [Fact]
    public async Task ChatListReadAndSend()
    {
        var list = await Work("chat", "list");
        // Chats list their members by name and the text of the last message.
        Assert.Contains("Members: Max Miller, Lee Lopez", list.Out);
        Assert.Contains("Last: Coffee later?", list.Out);

        var chatId = await FirstIdAsync("-a", "work", "chat", "list");
        Assert.StartsWith("Message sent (id: ", (await Work("chat", "send", chatId, "--body", "At three?")).Out);
        // chat read lists newest first, so the message just sent comes before the seeded one.
        var messages = (await Work("-o", "jsonl", "chat", "read", chatId)).Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("At three?", JsonDocument.Parse(messages[0]).RootElement.GetProperty("body").GetString());
        Assert.Contains("Coffee later?", messages[1]);
    }

    [Fact]
    public async Task ChatFindReturnsTheExistingChatOrANewOne()
    {
        // A contact id found by search leads to the existing chat. An address with no chat gets a
        // new one, and asking again returns that same chat rather than a third.
        var existing = await FirstIdAsync("-a", "work", "chat", "list");
        var lee = await FirstIdAsync("-a", "work", "contacts", "search", "Lee");
        Assert.Equal($"Chat ID: {existing}", (await Work("chat", "find", lee)).Out.Trim());

        var bob = (await Work("chat", "find", "bob@example.com")).Out.Trim();
        Assert.NotEqual($"Chat ID: {existing}", bob);
        Assert.Equal(bob, (await Work("chat", "find", "bob@example.com")).Out.Trim());
    }

    [Fact]
    public async Task ChatSpacesMessagesAndPost()
    {
        // Spaces print with their kind and name, and a message posted to a space shows up when its
        // messages are read.
        var spaces = await Work("chat", "spaces");
        Assert.Contains("Group: Platform", spaces.Out);
        var space = await FirstIdAsync("-a", "work", "chat", "spaces");
        Assert.Contains("Welcome!", (await Work("chat", "space-messages", space)).Out);

        Assert.StartsWith("Message posted (id: ", (await Work("chat", "post", space, "--body", "Release is out")).Out);
        Assert.Contains("Release is out", (await Work("chat", "space-messages", space)).Out);
    }

    [Fact]
    public async Task ContactsSearch()
    {
        // Contact results show the name, email and job title.
        var found = await Work("contacts", "search", "lee");
        Assert.Contains("Lee Lopez", found.Out);
        Assert.Contains("Email: lee@example.org", found.Out);
        Assert.Contains("Title: Designer", found.Out);
    }

    [Fact]
    public async Task ListsOverBothAccountsAreGroupedByAlias()
    {
        // With no --account, list commands run over every account, and text output puts a heading
        // line before each alias.
        var text = await RunAsync("cal", "list");
        Assert.Contains("── personal ──", text.Out);
        Assert.Contains("── work ──", text.Out);

        var json = (await RunAsync("-o", "json", "cal", "list")).Json;
        // The JSON array holds two personal calendars followed by the single work calendar, each
        // tagged with its alias. In jsonl, the third line is the work account's calendar.
        Assert.Equal(["personal", "personal", "work"], json.EnumerateArray().Select(c => c.GetProperty("account").GetString()));

        var jsonl = (await RunAsync("-o", "jsonl", "cal", "list")).Out.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("work", JsonDocument.Parse(jsonl[2]).RootElement.GetProperty("account").GetString());
        Assert.Equal("Calendar", JsonDocument.Parse(jsonl[2]).RootElement.GetProperty("summary").GetString());
    }
}
