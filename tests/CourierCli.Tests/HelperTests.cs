/*
 * Checks helpers called directly rather than through the command line. These are duration and date
 * parsing, the today and week ranges, building messages and replies with MimeKit, and reading the
 * OAuth code a user pastes into the console receiver. Only the code receiver test touches the
 * console, through CaptureAsync.
 */
using CourierCli.Helpers;
using CourierCli.Providers.Google;
using Google.Apis.Auth.OAuth2.Requests;
using MimeKit;
using static CourierCli.Tests.Courier;

namespace CourierCli.Tests;

public class HelperTests
{
    [Fact]
    public void DurationsAndTheirErrors()
    {
        // The m suffix counts 30-day months, so 2m is 60 days and 2w is 14.
        Assert.Equal(TimeSpan.FromHours(3), DateTimeHelpers.ParseDuration("3h"));
        Assert.Equal(TimeSpan.FromDays(2), DateTimeHelpers.ParseDuration("2d"));
        Assert.Equal(TimeSpan.FromDays(14), DateTimeHelpers.ParseDuration("2w"));
        Assert.Equal(TimeSpan.FromDays(60), DateTimeHelpers.ParseDuration("2m"));

        // Each cause gives its own error: a missing number, a count that is zero or not an
        // integer, and an upper-case suffix.
        Assert.Contains("Use format like", Assert.Throws<ArgumentException>(() => DateTimeHelpers.ParseDuration("d")).Message);
        Assert.Contains("positive integer", Assert.Throws<ArgumentException>(() => DateTimeHelpers.ParseDuration("0d")).Message);
        Assert.Contains("positive integer", Assert.Throws<ArgumentException>(() => DateTimeHelpers.ParseDuration("1.5d")).Message);
        Assert.Contains("suffix 'D'", Assert.Throws<ArgumentException>(() => DateTimeHelpers.ParseDuration("2D")).Message);
    }

    [Fact]
    public void DatesAndRanges()
    {
        Assert.Equal(new DateTime(2026, 2, 28, 14, 0, 0), DateTimeHelpers.ParseDate("2026-02-28 14:00"));
        Assert.Throws<ArgumentException>(() => DateTimeHelpers.ParseDate("next tuesday"));

        // Today runs from midnight to the next midnight. The week starts on a Monday, lasts seven
        // days and contains today within its half-open range.
        Assert.Equal((DateTime.Today, DateTime.Today.AddDays(1)), DateTimeHelpers.GetTodayRange());
        var (start, end) = DateTimeHelpers.GetWeekRange();
        Assert.Equal(DayOfWeek.Monday, start.DayOfWeek);
        Assert.Equal(start.AddDays(7), end);
        Assert.InRange(DateTime.Today, start, end.AddTicks(-1));
    }

    [Fact]
    public void MessagesSplitRecipientsAndRefuseAMissingAttachment()
    {
        // Recipients split on both semicolons and commas with blank pieces dropped, so four pieces
        // give three addresses, and an empty cc gives none.
        var message = MimeMessageBuilder.CreateMessage("ann@example.com", "bob@example.com; lee@example.org, ,max@example.org",
            "Hi", "Body", cc: "", bcc: "eve@example.com");
        Assert.Equal(["bob@example.com", "lee@example.org", "max@example.org"], message.To.Mailboxes.Select(m => m.Address));
        Assert.Empty(message.Cc);
        Assert.Single(message.Bcc);

        var missing = Path.Combine(Root, "no-such-file.pdf");
        // A missing attachment file throws, with its path in the message.
        var error = Assert.Throws<FileNotFoundException>(() =>
            MimeMessageBuilder.CreateMessage("ann@example.com", "bob@example.com", "Hi", "Body", attachmentPaths: [missing]));
        Assert.Equal($"Attachment not found: {missing}", error.Message);
    }

    [Fact]
    public void RepliesKeepOnePrefixAndTheThreadChain()
    {
        // An existing RE: prefix in any case is kept rather than doubled. In-Reply-To and
        // References lose their angle brackets, and the parent's id is appended after the earlier
        // reference.
        var reply = MimeMessageBuilder.CreateReply("ann@example.com", "Bob <bob@example.com>", "<2@example.com>",
            "RE: Plans", "Yes", "<1@example.com>");
        Assert.Equal("RE: Plans", reply.Subject);
        Assert.Equal("bob@example.com", reply.To.Mailboxes.Single().Address);
        Assert.Equal("2@example.com", reply.InReplyTo);
        Assert.Equal(["1@example.com", "2@example.com"], reply.References);

        // A subject without a prefix gets Re: added.
        Assert.Equal("Re: Plans", MimeMessageBuilder.CreateReply("ann@example.com", "bob@example.com", "<2@example.com>", "Plans", "Yes").Subject);
    }

    [Fact]
    public async Task TheCodeReceiverTakesAPastedRedirectUrlOrABareCode()
    {
        // Feeds one pasted line to the receiver's console prompt and returns the code it extracts.
        async Task<string?> CodeFromAsync(string pasted)
        {
            var receiver = new ConsoleCodeReceiver();
            var url = new AuthorizationCodeRequestUrl(new Uri("https://accounts.google.com/o/oauth2/v2/auth"))
            {
                ClientId = "client",
                RedirectUri = receiver.RedirectUri,
            };
            string? code = null;
            await CaptureAsync(pasted + "\n", async () =>
            {
                code = (await receiver.ReceiveCodeAsync(url, CancellationToken.None)).Code;
                return 0;
            });
            return code;
        }

        // A pasted redirect URL yields its code parameter URL-decoded, and a bare code is trimmed.
        // Another URL with no code parameter comes back unchanged as the code, and a blank line
        // cancels.
        Assert.Equal("4/abc def", await CodeFromAsync("http://127.0.0.1:9/authorize/?state=x&code=4%2Fabc%20def&scope=mail"));
        Assert.Equal("4/plain-code", await CodeFromAsync("  4/plain-code "));
        Assert.Equal("https://example.com/?state=x", await CodeFromAsync("https://example.com/?state=x"));
        await Assert.ThrowsAsync<OperationCanceledException>(() => CodeFromAsync(" "));
    }
}
