/*
 * These tests check how OutputFormatter prints email summaries, account-grouped lists and
 * confirmations in the text, json and jsonl modes, and how it reads mode names. Most checks use
 * PrintedAsync, which runs a formatter call inside the shared CaptureAsync harness and returns
 * what was printed. One check instead runs the full command line, listing and then reading a
 * message through RunAsync.
 */
using CourierCli.Models;
using CourierCli.Output;
using static CourierCli.Tests.Courier;

namespace CourierCli.Tests;

public class OutputFormatterTests
{
    private static readonly EmailSummary First = new("m1", "Ann <ann@example.com>", "bob@example.com", "Hello",
        new DateTimeOffset(2026, 3, 2, 9, 30, 0, TimeSpan.Zero), "Hi there", false, ["INBOX"]);
    /// <summary>
    /// The record `with` copy differs from First only in Id and Subject, so the assertions can tell
    /// the entries apart by id.
    /// </summary>
    private static readonly EmailSummary Second = First with { Id = "m2", Subject = "Again" };

    /// <summary>
    /// The synchronous write is wrapped as a task that returns 0, so CaptureAsync can run it like a
    /// command; only the captured standard output is kept.
    /// </summary>
    private static async Task<string> PrintedAsync(Action write) =>
        (await CaptureAsync("", () => { write(); return Task.FromResult(0); })).Out;

    [Fact]
    public async Task ListsInEachMode()
    {
        var text = await PrintedAsync(() => OutputFormatter.WriteList([First, Second], OutputMode.Text));
        Assert.StartsWith("[1] id:m1" + Environment.NewLine + "    From: Ann <ann@example.com>", text);
        // Two newlines before the second entry mean text mode separates entries with a blank line.
        Assert.Contains(Environment.NewLine + Environment.NewLine + "[2] id:m2", text);
        // Trim drops the line break after the message, so only the empty-list wording is compared.
        Assert.Equal("No results.", (await PrintedAsync(() => OutputFormatter.WriteList(Array.Empty<EmailSummary>(), OutputMode.Text))).Trim());

        var json = await PrintedAsync(() => OutputFormatter.WriteList([First, Second], OutputMode.Json));
        Assert.StartsWith("[" + Environment.NewLine + "  {", json);
        Assert.Contains("\"labelIds\": [", json);

        // Splitting on newlines works because jsonl writes each summary as one compact line, with
        // no spaces after colons.
        var jsonl = (await PrintedAsync(() => OutputFormatter.WriteList([First, Second], OutputMode.Jsonl))).Split(Environment.NewLine);
        Assert.StartsWith("{\"id\":\"m1\",\"from\":", jsonl[0]);
        Assert.StartsWith("{\"id\":\"m2\"", jsonl[1]);
        // Unlike text mode, an empty list in jsonl prints nothing at all, not even a line break.
        Assert.Equal("", await PrintedAsync(() => OutputFormatter.WriteList(Array.Empty<EmailSummary>(), OutputMode.Jsonl)));
    }

    [Fact]
    public async Task GroupedListsInEachMode()
    {
        (string, EmailSummary)[] items = [("Work", First), ("home", Second), ("work", Second)];
        var text = await PrintedAsync(() => OutputFormatter.WriteGroupedList(items, OutputMode.Text));
        // Each group gets a header, and numbering restarts at [1] inside it.
        Assert.StartsWith("── Work ──" + Environment.NewLine + "[1] id:m1", text);
        // "work" joins the group that "Work" opened, before "home" is written.
        Assert.True(text.IndexOf("[2] id:m2") < text.IndexOf(Environment.NewLine + Environment.NewLine + "── home ──" + Environment.NewLine + "[1] id:m2"));

        var json = await PrintedAsync(() => OutputFormatter.WriteGroupedList(items, OutputMode.Json));
        // In json, "account" comes before the summary's own fields.
        Assert.StartsWith("[" + Environment.NewLine + "  {" + Environment.NewLine + "    \"account\": \"Work\"," + Environment.NewLine + "    \"id\": \"m1\"", json);

        (string, string)[] values = [("home", "plain")];
        // A plain string value, which is not an object, is wrapped under a "value" key.
        Assert.Equal("{\"account\":\"home\",\"value\":\"plain\"}", (await PrintedAsync(() => OutputFormatter.WriteGroupedList(values, OutputMode.Jsonl))).Trim());
        // Index 2 holds the third input item with its own "work" spelling, so jsonl keeps input
        // order instead of merging it into the "Work" group.
        Assert.StartsWith("{\"account\":\"work\",\"id\":\"m2\"", (await PrintedAsync(() => OutputFormatter.WriteGroupedList(items, OutputMode.Jsonl))).Split(Environment.NewLine)[2]);
    }

    [Fact]
    public async Task SingleItemsAndConfirmationsTakeOneLineInJsonl()
    {
        Assert.Equal("{\"status\":\"Done.\"}" + Environment.NewLine, await PrintedAsync(() => OutputFormatter.WriteConfirmation("Done.", OutputMode.Jsonl)));
        Assert.Contains(Environment.NewLine + "  \"status\": \"Done.\"", await PrintedAsync(() => OutputFormatter.WriteConfirmation("Done.", OutputMode.Json)));

        // The id comes from listing the personal account's mail filtered by "Quarterly", and that
        // id is then read in jsonl mode.
        var read = await RunAsync("-o", "jsonl", "-a", "personal", "mail", "read", await FirstIdAsync("-a", "personal", "mail", "list", "--subject", "Quarterly"));
        Assert.Single(read.Out.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal("Quarterly report", read.Json.GetProperty("subject").GetString());
    }

    [Fact]
    public void ModesAreReadIgnoringCase()
    {
        Assert.Equal(OutputMode.Json, OutputFormatter.ParseMode("JSON"));
        // A null mode falls back to Text.
        Assert.Equal(OutputMode.Text, OutputFormatter.ParseMode(null));
        Assert.Equal("Unknown output mode: 'xml'. Use text, json, or jsonl.", Assert.Throws<ArgumentException>(() => OutputFormatter.ParseMode("xml")).Message);
    }
}
