/*
 * Implements the mail service over Microsoft Graph, acting on the signed-in user's mailbox through
 * one shared GraphServiceClient. Listing and searching request a fixed set of summary fields and
 * map each Message through ToSummary, whose helpers turn missing Graph values into empty strings,
 * false or DateTimeOffset.MinValue. SearchMessagesAsync turns its criteria into OData $filter
 * clauses and $search terms, then picks one of three request shapes, handing filter-only criteria
 * to ListMessagesAsync. Sending takes two calls in order: create a draft, then send it by the
 * returned ID.
 */
using CourierCli.Abstractions;
using CourierCli.Models;
using Microsoft.Graph;
using Microsoft.Graph.Me.Messages.Item.Move;
using Microsoft.Graph.Me.Messages.Item.Reply;
using Microsoft.Graph.Me.MailFolders;
using Microsoft.Graph.Me.Messages.Item;
using Microsoft.Graph.Me.Messages.Item.Attachments;
using Microsoft.Graph.Models;
using AttachmentInfo = CourierCli.Models.AttachmentInfo;

namespace CourierCli.Providers.Microsoft;

public class MicrosoftMailService : IMailService
{
    /// <summary>
    /// Every request goes through this client's Me endpoints, so all operations act on whichever
    /// user the client was authenticated as.
    /// </summary>
    private readonly GraphServiceClient _graph;

    // Graph refuses a $filter with $orderby=receivedDateTime unless the filter names that property
    // first, so filters lead with this clause, which every message meets.
    private const string ReceivedAnyTime = "receivedDateTime ge 1900-01-01T00:00:00Z";

    public MicrosoftMailService(GraphServiceClient graph)
    {
        _graph = graph;
    }

    public async Task<List<EmailSummary>> ListMessagesAsync(string? query = null, int maxResults = 20)
    {
        // The query string is passed to Graph as a raw OData $filter expression, after
        // ReceivedAnyTime. A null or empty query means the plain newest-first listing.
        var result = await _graph.Me.Messages.GetAsync(config =>
        {
            // Only the single response is read and no next link is followed, so at most maxResults
            // messages come back.
            config.QueryParameters.Top = maxResults;
            config.QueryParameters.Orderby = ["receivedDateTime desc"];
            config.QueryParameters.Select = ["id", "from", "toRecipients", "subject", "receivedDateTime", "bodyPreview", "hasAttachments"];
            if (!string.IsNullOrEmpty(query))
                config.QueryParameters.Filter = $"{ReceivedAnyTime} and {query}";
        });
        if (result?.Value == null || result.Value.Count == 0)
            return [];

        return result.Value.Select(ToSummary).ToList();
    }

    public async Task<List<EmailSummary>> SearchMessagesAsync(MailSearchFilter filter)
    {
        // Clauses Graph can evaluate exactly go to filterParts, while subject, recipient and
        // free-text criteria go to searchParts.
        var filterParts = new List<string>();
        var searchParts = new List<string>();

        if (filter.After.HasValue)
            filterParts.Add($"receivedDateTime ge {filter.After.Value.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}");
        if (filter.Before.HasValue)
            filterParts.Add($"receivedDateTime lt {filter.Before.Value.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}");
        if (filter.IsUnread == true)
            filterParts.Add("isRead eq false");
        if (filter.HasAttachments == true)
            filterParts.Add("hasAttachments eq true");
        if (!string.IsNullOrEmpty(filter.From))
            filterParts.Add($"from/emailAddress/address eq '{filter.From.Replace("'", "''")}'");

        if (!string.IsNullOrEmpty(filter.Subject))
            searchParts.Add($"subject:{filter.Subject}");
        if (!string.IsNullOrEmpty(filter.To))
            searchParts.Add($"to:{filter.To}");
        if (!string.IsNullOrEmpty(filter.Search))
            searchParts.Add($"\"{filter.Search}\"");

        // When both filter and search are needed, use filter with client-side text matching
        if (filterParts.Count > 0 && searchParts.Count > 0)
        {
            var filterStr = string.Join(" and ", [ReceivedAnyTime, .. filterParts]);
            // The client-side matching below can discard fetched messages, so three times the
            // requested count is fetched: MaxResults 20 fetches 60 and keeps at most the first 20
            // that pass.
            var fetchCount = filter.MaxResults * 3; // fetch extra to account for client-side filtering
            var result = await _graph.Me.Messages.GetAsync(config =>
            {
                config.QueryParameters.Top = fetchCount;
                config.QueryParameters.Orderby = ["receivedDateTime desc"];
                config.QueryParameters.Filter = filterStr;
                config.QueryParameters.Select = ["id", "from", "toRecipients", "subject", "receivedDateTime", "bodyPreview", "hasAttachments"];
            });
            if (result?.Value == null)
                return [];

            // These matches are case-insensitive substring checks, not Graph's search semantics:
            // the To criterion must occur in at least one recipient address, and the free-text
            // criterion must occur in the subject or the body preview only.
            IEnumerable<Message> messages = result.Value;
            if (!string.IsNullOrEmpty(filter.Subject))
                messages = messages.Where(m => m.Subject?.Contains(filter.Subject, StringComparison.OrdinalIgnoreCase) == true);
            if (!string.IsNullOrEmpty(filter.To))
                messages = messages.Where(m => m.ToRecipients?.Any(r =>
                    r.EmailAddress?.Address?.Contains(filter.To, StringComparison.OrdinalIgnoreCase) == true) == true);
            if (!string.IsNullOrEmpty(filter.Search))
                messages = messages.Where(m =>
                    m.Subject?.Contains(filter.Search, StringComparison.OrdinalIgnoreCase) == true ||
                    m.BodyPreview?.Contains(filter.Search, StringComparison.OrdinalIgnoreCase) == true);

            return messages.Take(filter.MaxResults).Select(ToSummary).ToList();
        }
        else if (searchParts.Count > 0)
        {
            // Terms are joined with spaces, so subject "report" and text "budget" give
            // subject:report "budget".
            var searchStr = string.Join(" ", searchParts);
            var result = await _graph.Me.Messages.GetAsync(config =>
            {
                // This path sets neither $orderby nor $filter, so results come in whatever order
                // Graph returns for a $search.
                config.QueryParameters.Top = filter.MaxResults;
                config.QueryParameters.Search = searchStr;
                config.QueryParameters.Select = ["id", "from", "toRecipients", "subject", "receivedDateTime", "bodyPreview", "hasAttachments"];
            });
            if (result?.Value == null)
                return [];
            return result.Value.Select(ToSummary).ToList();
        }

        // Filter-only search
        var filterOnly = string.Join(" and ", filterParts);
        return await ListMessagesAsync(filterOnly, filter.MaxResults);
    }

    public async Task<EmailDetail> GetMessageAsync(string messageId)
    {
        var result = await _graph.Me.Messages[messageId].GetAsync(config =>
        {
            // Unlike the summary queries, this also requests the full body, the conversation ID
            // and the cc and bcc recipients.
            config.QueryParameters.Select = ["id", "conversationId", "from", "toRecipients", "ccRecipients", "bccRecipients", "subject", "receivedDateTime", "bodyPreview", "body", "hasAttachments"];
        });

        if (result == null)
            throw new InvalidOperationException($"Message '{messageId}' not found.");

        var attachments = new List<AttachmentInfo>();
        // Attachments are fetched in a second call only when the message reports having them;
        // otherwise the list stays empty.
        if (result.HasAttachments == true)
        {
            var attachmentResult = await _graph.Me.Messages[messageId].Attachments.GetAsync();
            // Only file attachments are kept, so any other attachment types are dropped from the
            // list even though HasAttachments stays true.
            if (attachmentResult?.Value != null)
                attachments = attachmentResult.Value
                    .Where(a => a is FileAttachment)
                    .Select(a => new AttachmentInfo(
                        a.Id ?? "",
                        a.Name ?? "unknown",
                        a.ContentType ?? "application/octet-stream",
                        a.Size ?? 0))
                    .ToList();
        }

        // At most one of these is non-null, chosen by the body's content type; both are null when
        // Graph returns no body.
        var bodyText = result.Body?.ContentType == BodyType.Text ? result.Body.Content : null;
        var bodyHtml = result.Body?.ContentType == BodyType.Html ? result.Body.Content : null;

        return new EmailDetail(
            result.Id ?? "",
            result.ConversationId ?? "",
            FormatAddress(result.From),
            FormatRecipients(result.ToRecipients),
            FormatRecipients(result.CcRecipients),
            FormatRecipients(result.BccRecipients),
            result.Subject ?? "",
            result.ReceivedDateTime ?? DateTimeOffset.MinValue,
            result.BodyPreview ?? "",
            bodyText,
            bodyHtml,
            result.HasAttachments ?? false,
            attachments,
            []); // Labels not supported in Graph the same way as Gmail
    }

    public async Task<string> SendMessageAsync(SendMessageRequest request)
    {
        // Recipient strings are split by ParseRecipients; an empty Cc or Bcc leaves the field null
        // rather than sending an empty list.
        var draft = new Message
        {
            Subject = request.Subject,
            Body = new ItemBody
            {
                ContentType = BodyType.Text,
                Content = request.Body
            },
            ToRecipients = ParseRecipients(request.To),
            CcRecipients = string.IsNullOrEmpty(request.Cc) ? null : ParseRecipients(request.Cc),
            BccRecipients = string.IsNullOrEmpty(request.Bcc) ? null : ParseRecipients(request.Bcc),
        };

        // Add file attachments if present
        if (request.AttachmentPaths is { Count: > 0 })
        {
            draft.Attachments = new List<Attachment>();
            foreach (var path in request.AttachmentPaths)
            {
                // Each file is read fully into memory and attached with its file name and a
                // generic content type; a missing file makes ReadAllBytesAsync throw before
                // anything is created in the mailbox.
                var bytes = await File.ReadAllBytesAsync(path);
                draft.Attachments.Add(new FileAttachment
                {
                    Name = Path.GetFileName(path),
                    ContentBytes = bytes,
                    ContentType = "application/octet-stream"
                });
            }
        }

        // The message is first created as a draft so its ID is known, and the send call then uses
        // that ID.
        var created = await _graph.Me.Messages.PostAsync(draft);

        if (created?.Id == null)
            throw new InvalidOperationException("Failed to create draft message.");

        // The draft was already created, so if this call throws, that draft is not removed by this
        // method.
        await _graph.Me.Messages[created.Id].Send.PostAsync();

        return created.Id;
    }

    public async Task<string> ReplyToMessageAsync(string originalMessageId, string body)
    {
        var replyBody = new ReplyPostRequestBody
        {
            Comment = body
        };

        // Graph builds the reply to the original's sender and uses body as the reply's comment
        // text.
        await _graph.Me.Messages[originalMessageId].Reply.PostAsync(replyBody);

        // The reply endpoint doesn't return the message directly, return the original ID.
        return originalMessageId;
    }

    public async Task<List<LabelInfo>> ListLabelsAsync()
    {
        var result = await _graph.Me.MailFolders.GetAsync();
        if (result?.Value == null)
            return [];

        // Mail folders stand in for labels: hidden folders are reported as system labels and the
        // rest as user labels, then sorted by name.
        return result.Value.Select(f => new LabelInfo(
            f.Id ?? "",
            f.DisplayName ?? "",
            f.IsHidden == true ? "system" : "user"
        )).OrderBy(l => l.Name).ToList();
    }

    public async Task<List<DraftSummary>> ListDraftsAsync()
    {
        // Drafts is addressed by its well-known folder name, and only the single response is read,
        // so paging is not followed.
        var result = await _graph.Me.MailFolders["Drafts"].Messages.GetAsync(config =>
        {
            config.QueryParameters.Select = ["id", "toRecipients", "subject", "bodyPreview"];
        });

        if (result?.Value == null)
            return [];

        // The message ID is passed for both of the first two fields.
        return result.Value.Select(m => new DraftSummary(
            m.Id ?? "",
            m.Id ?? "",
            FormatRecipients(m.ToRecipients),
            m.Subject ?? "",
            m.BodyPreview ?? ""
        )).ToList();
    }

    public async Task TrashMessageAsync(string messageId)
    {
        // Trashing is a move to the well-known deleteditems folder, so the message can still be
        // recovered, unlike DeleteMessageAsync.
        var request = new MovePostRequestBody
        {
            DestinationId = "deleteditems"
        };

        await _graph.Me.Messages[messageId].Move.PostAsync(request);
    }

    public async Task DeleteMessageAsync(string messageId)
    {
        await _graph.Me.Messages[messageId].DeleteAsync();
    }

    public async Task<byte[]> GetAttachmentAsync(string messageId, string attachmentId)
    {
        var attachment = await _graph.Me.Messages[messageId].Attachments[attachmentId].GetAsync();
        // Only file attachments carry ContentBytes; any other attachment type, or a file
        // attachment without content, ends in the exception below.
        if (attachment is FileAttachment fileAttachment && fileAttachment.ContentBytes != null)
            return fileAttachment.ContentBytes;

        throw new InvalidOperationException($"Attachment '{attachmentId}' is not a file attachment or has no content.");
    }

    public async Task<string> GetUserEmailAsync()
    {
        var user = await _graph.Me.GetAsync(config =>
        {
            config.QueryParameters.Select = ["mail", "userPrincipalName"];
        });
        // The mail address is preferred; the user principal name is the fallback and "unknown" is
        // returned when both are missing.
        return user?.Mail ?? user?.UserPrincipalName ?? "unknown";
    }

    // --- Helpers ---

    private static EmailSummary ToSummary(Message msg)
    {
        // Missing fields become empty strings, false, or DateTimeOffset.MinValue so callers never
        // see nulls.
        return new EmailSummary(
            msg.Id ?? "",
            FormatAddress(msg.From),
            FormatRecipients(msg.ToRecipients),
            msg.Subject ?? "",
            msg.ReceivedDateTime ?? DateTimeOffset.MinValue,
            msg.BodyPreview ?? "",
            msg.HasAttachments ?? false,
            []); // Graph doesn't directly map to Gmail label IDs in the same way
    }

    private static string FormatAddress(Recipient? recipient)
    {
        if (recipient?.EmailAddress == null)
            return "";
        var addr = recipient.EmailAddress;
        return string.IsNullOrEmpty(addr.Name)
            ? addr.Address ?? ""
            : $"{addr.Name} <{addr.Address}>";
    }

    private static string FormatRecipients(List<Recipient>? recipients)
    {
        if (recipients == null || recipients.Count == 0)
            return "";
        // Each recipient is formatted by FormatAddress and joined with a comma and a space.
        return string.Join(", ", recipients.Select(FormatAddress));
    }

    private static List<Recipient> ParseRecipients(string addresses)
    {
        return addresses
            .Split([',', ';'])
            .Select(a => a.Trim())
            .Where(a => !string.IsNullOrEmpty(a))
            .Select(a => new Recipient
            {
                EmailAddress = new EmailAddress { Address = a }
            })
            .ToList();
    }
}
