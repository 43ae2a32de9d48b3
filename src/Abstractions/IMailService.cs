using CourierCli.Models;

namespace CourierCli.Abstractions;

/// <summary>
/// Abstraction over mail provider APIs so Gmail and Microsoft Graph
/// implementations can be swapped independently.
/// </summary>
public interface IMailService
{
    /// <summary>List message summaries, optionally filtered by query.</summary>
    Task<List<EmailSummary>> ListMessagesAsync(string? query = null, int maxResults = 20);

    /// <summary>Search messages with structured filter criteria.</summary>
    Task<List<EmailSummary>> SearchMessagesAsync(MailSearchFilter filter);

    /// <summary>Retrieve a single message with full body content.</summary>
    Task<EmailDetail> GetMessageAsync(string messageId);

    /// <summary>Send a new message.</summary>
    Task<string> SendMessageAsync(SendMessageRequest request);

    /// <summary>Reply to an existing message thread.</summary>
    Task<string> ReplyToMessageAsync(string originalMessageId, string body);

    /// <summary>List available mail labels/folders.</summary>
    Task<List<LabelInfo>> ListLabelsAsync();

    /// <summary>List draft messages.</summary>
    Task<List<DraftSummary>> ListDraftsAsync();

    /// <summary>Move a message to trash/deleted items.</summary>
    Task TrashMessageAsync(string messageId);

    /// <summary>Permanently delete a message (no trash).</summary>
    Task DeleteMessageAsync(string messageId);

    /// <summary>Download an attachment. Returns raw bytes.</summary>
    Task<byte[]> GetAttachmentAsync(string messageId, string attachmentId);

    /// <summary>Get the authenticated user's primary email address.</summary>
    Task<string> GetUserEmailAsync();
}
