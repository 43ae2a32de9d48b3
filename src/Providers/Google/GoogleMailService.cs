/*
 * Serves the mail commands from the Gmail API for the signed-in account, addressed as "me".
 * Listing and searching both end in ListMessagesAsync: search first turns a filter into Gmail
 * query terms, then each listed id is fetched in full and flattened into a summary by the Header,
 * Parts and ToDate helpers. Reading a message walks the same part tree for its text bodies and
 * attachments. Sending and replying build MIME through MimeMessageBuilder, send it
 * base64url-encoded, and take the sender address from a fresh profile call each time.
 */
using System.Buffers.Text;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using CourierCli.Abstractions;
using CourierCli.Helpers;
using CourierCli.Models;
using FormatEnum = Google.Apis.Gmail.v1.UsersResource.MessagesResource.GetRequest.FormatEnum;

namespace CourierCli.Providers.Google;

public class GoogleMailService : IMailService
{
    private readonly GmailService _gmail;

    public GoogleMailService(GmailService gmail)
    {
        _gmail = gmail;
    }

    /// <summary>
    /// Costs one list call plus one full get per listed id, awaited one after another, so
    /// maxResults 20 can mean 21 requests; the summaries keep the listing's order.
    /// </summary>
    public async Task<List<EmailSummary>> ListMessagesAsync(string? query = null, int maxResults = 20)
    {
        // The query string is passed to Gmail as its own search syntax. A null or empty query
        // means the plain newest-first listing.
        var request = _gmail.Users.Messages.List("me");
        request.Q = string.IsNullOrEmpty(query) ? null : query;
        request.MaxResults = maxResults;

        var response = await request.ExecuteAsync();
        // Gmail leaves the messages field out when nothing matches, so null is the ordinary empty
        // case here, not an error.
        if (response.Messages == null || response.Messages.Count == 0)
            return [];

        // The listing carries only ids, so each message is fetched for its headers.
        var summaries = new List<EmailSummary>();
        // Listed entries are taken to carry an id; a single failing get throws out of the whole
        // listing and the summaries gathered so far are dropped.
        foreach (var message in response.Messages)
            summaries.Add(ToSummary(await GetFullMessageAsync(message.Id!)));
        return summaries;
    }

    /// <summary>
    /// Each set field becomes one term and the terms are joined with spaces, which Gmail reads as
    /// all-must-match: From "sales team", IsUnread true and Search "budget" give from:"sales team"
    /// is:unread budget. With nothing set the query is empty and the plain listing comes back.
    /// </summary>
    public async Task<List<EmailSummary>> SearchMessagesAsync(MailSearchFilter filter)
    {
        var parts = new List<string>();

        if (!string.IsNullOrEmpty(filter.From))
            parts.Add($"from:{Quote(filter.From)}");
        if (!string.IsNullOrEmpty(filter.To))
            parts.Add($"to:{Quote(filter.To)}");
        if (!string.IsNullOrEmpty(filter.Subject))
            parts.Add($"subject:{Quote(filter.Subject)}");
        // Epoch seconds rather than dates, so that --since keeps its hour.
        if (filter.After.HasValue)
            parts.Add($"after:{new DateTimeOffset(filter.After.Value).ToUnixTimeSeconds()}");
        // Both bounds go through new DateTimeOffset(DateTime), so a Local or Unspecified value is
        // read at the machine's offset and a Utc one as UTC before the seconds are taken.
        if (filter.Before.HasValue)
            parts.Add($"before:{new DateTimeOffset(filter.Before.Value).ToUnixTimeSeconds()}");
        // Only true adds a term; null and false both leave read state unfiltered, so this filter
        // cannot ask for read mail alone.
        if (filter.IsUnread == true)
            parts.Add("is:unread");
        if (filter.HasAttachments == true)
            parts.Add("has:attachment");
        if (!string.IsNullOrEmpty(filter.Search))
            parts.Add(filter.Search);

        return await ListMessagesAsync(string.Join(" ", parts), filter.MaxResults);
    }

    public async Task<EmailDetail> GetMessageAsync(string messageId)
    {
        var message = await GetFullMessageAsync(messageId);

        string? textBody = null, htmlBody = null;
        // Only unnamed parts count as bodies; with the depth-first walk and ??= the first
        // text/plain and the first text/html win and later ones are ignored. A part whose body
        // carries no data gives a null body.
        foreach (var part in Parts(message.Payload).Where(p => string.IsNullOrEmpty(p.Filename)))
        {
            if (part.MimeType == "text/plain")
                textBody ??= DecodeText(part.Body?.Data);
            else if (part.MimeType == "text/html")
                htmlBody ??= DecodeText(part.Body?.Data);
        }

        // Any part with a filename is an attachment, inline ones included; its id is empty when
        // the body has no attachment id, and its size is 0 when none is given.
        var attachments = Parts(message.Payload)
            .Where(p => !string.IsNullOrEmpty(p.Filename))
            .Select(p => new AttachmentInfo(
                p.Body?.AttachmentId ?? "",
                p.Filename!,
                p.MimeType ?? "application/octet-stream",
                p.Body?.Size ?? 0))
            .ToList();

        return new EmailDetail(
            message.Id ?? "",
            message.ThreadId ?? "",
            Header(message, "From"),
            Header(message, "To"),
            Header(message, "Cc"),
            Header(message, "Bcc"),
            Header(message, "Subject"),
            ToDate(message),
            message.Snippet ?? "",
            textBody,
            htmlBody,
            attachments.Count > 0,
            attachments,
            message.LabelIds?.ToList() ?? []);
    }

    public async Task<string> SendMessageAsync(SendMessageRequest request)
    {
        // The From address comes from the profile on every send, one extra request; it is
        // "unknown" when the profile has none.
        var from = await GetUserEmailAsync();
        var mime = MimeMessageBuilder.CreateMessage(
            from, request.To, request.Subject, request.Body, request.Cc, request.Bcc, request.AttachmentPaths);

        var sent = await _gmail.Users.Messages
            .Send(new Message { Raw = MimeMessageBuilder.ToBase64UrlSafe(mime) }, "me")
            .ExecuteAsync();
        return sent.Id ?? "";
    }

    public async Task<string> ReplyToMessageAsync(string originalMessageId, string body)
    {
        var original = await GetFullMessageAsync(originalMessageId);
        // Reply-To takes precedence over From as the reply's recipient; an empty header counts as
        // absent, and an empty References is passed on as null.
        var replyTo = Header(original, "Reply-To");
        var references = Header(original, "References");

        var reply = MimeMessageBuilder.CreateReply(
            await GetUserEmailAsync(),
            string.IsNullOrEmpty(replyTo) ? Header(original, "From") : replyTo,
            Header(original, "Message-ID"),
            Header(original, "Subject"),
            body,
            string.IsNullOrEmpty(references) ? null : references);

        // Sending with the original's thread id keeps the reply in the same conversation.
        var sent = await _gmail.Users.Messages
            .Send(new Message { Raw = MimeMessageBuilder.ToBase64UrlSafe(reply), ThreadId = original.ThreadId }, "me")
            .ExecuteAsync();
        return sent.Id ?? "";
    }

    public async Task<List<LabelInfo>> ListLabelsAsync()
    {
        var response = await _gmail.Users.Labels.List("me").ExecuteAsync();
        if (response.Labels == null)
            return [];

        // Type defaults to user when missing; sorting is by name with the culture-aware default
        // string comparer, so system and user labels are interleaved.
        return response.Labels.Select(l => new LabelInfo(
            l.Id ?? "",
            l.Name ?? "",
            l.Type ?? "user"
        )).OrderBy(l => l.Name).ToList();
    }

    public async Task<List<DraftSummary>> ListDraftsAsync()
    {
        var response = await _gmail.Users.Drafts.List("me").ExecuteAsync();
        if (response.Drafts == null)
            return [];

        // The listing carries only ids, so each draft is fetched for its headers.
        var drafts = new List<DraftSummary>();
        foreach (var listed in response.Drafts)
        {
            // One get per draft, in series; a draft with no message still yields a summary, with
            // empty message id, To, Subject and snippet.
            var draft = await _gmail.Users.Drafts.Get("me", listed.Id!).ExecuteAsync();
            var message = draft.Message ?? new Message();
            drafts.Add(new DraftSummary(
                draft.Id ?? "",
                message.Id ?? "",
                Header(message, "To"),
                Header(message, "Subject"),
                message.Snippet ?? ""));
        }
        return drafts;
    }

    public async Task TrashMessageAsync(string messageId)
    {
        // Trash can be undone in Gmail; DeleteMessageAsync below removes the message for good.
        await _gmail.Users.Messages.Trash("me", messageId).ExecuteAsync();
    }

    public async Task DeleteMessageAsync(string messageId)
    {
        await _gmail.Users.Messages.Delete("me", messageId).ExecuteAsync();
    }

    public async Task<byte[]> GetAttachmentAsync(string messageId, string attachmentId)
    {
        var body = await _gmail.Users.Messages.Attachments.Get("me", messageId, attachmentId).ExecuteAsync();
        // Gmail returns attachment bytes as base64url text; missing data decodes to an empty
        // array.
        return Base64Url.DecodeFromChars(body.Data ?? "");
    }

    public async Task<string> GetUserEmailAsync()
    {
        var profile = await _gmail.Users.GetProfile("me").ExecuteAsync();
        return profile.EmailAddress ?? "unknown";
    }

    // --- Helpers ---

    private async Task<Message> GetFullMessageAsync(string messageId)
    {
        // Full format is needed because the summaries and details read headers and inline body
        // data from the payload, which the minimal format leaves out.
        var request = _gmail.Users.Messages.Get("me", messageId);
        request.Format = FormatEnum.Full;
        return await request.ExecuteAsync();
    }

    private static EmailSummary ToSummary(Message message)
    {
        return new EmailSummary(
            message.Id ?? "",
            Header(message, "From"),
            Header(message, "To"),
            Header(message, "Subject"),
            ToDate(message),
            message.Snippet ?? "",
            Parts(message.Payload).Any(p => !string.IsNullOrEmpty(p.Filename)),
            message.LabelIds?.ToList() ?? []);
    }

    /// <summary>
    /// Gmail's internalDate is the time it received the message, in epoch milliseconds.
    /// </summary>
    private static DateTimeOffset ToDate(Message message) =>
        message.InternalDate.HasValue
            ? DateTimeOffset.FromUnixTimeMilliseconds(message.InternalDate.Value)
            : DateTimeOffset.MinValue;

    /// <summary>
    /// Gives the first header of that name, matched case-insensitively; a missing payload, header
    /// list or header all give an empty string.
    /// </summary>
    private static string Header(Message message, string name) =>
        message.Payload?.Headers?
            .FirstOrDefault(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase))?.Value ?? "";

    /// <summary>
    /// The part itself and every part nested below it, depth first.
    /// </summary>
    private static IEnumerable<MessagePart> Parts(MessagePart? part)
    {
        // A null part ends the walk, so a message without a payload yields no parts and counts as
        // having no attachments.
        if (part == null)
            yield break;
        yield return part;
        foreach (var child in part.Parts ?? [])
            foreach (var nested in Parts(child))
                yield return nested;
    }

    /// <summary>
    /// The bytes are read as UTF-8 whatever charset the part declares.
    /// </summary>
    private static string? DecodeText(string? data) =>
        data == null ? null : System.Text.Encoding.UTF8.GetString(Base64Url.DecodeFromChars(data));

    /// <summary>
    /// Gmail reads a quoted value as one term, so a value with spaces stays together.
    /// </summary>
    private static string Quote(string value) =>
        value.Contains(' ') ? $"\"{value}\"" : value;
}
