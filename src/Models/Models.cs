/*
 * Immutable records for mail data: message summaries and full details, attachment metadata and
 * draft summaries, with EmailDetail holding its AttachmentInfo list.
 */
namespace CourierCli.Models;

/// <summary>
/// Record equality compares LabelIds by list reference, not by content.
/// </summary>
public record EmailSummary(
    string Id,
    string From,
    string To,
    string Subject,
    DateTimeOffset Date,
    string Snippet,
    bool HasAttachments,
    List<string> LabelIds);

/// <summary>
/// TextBody and HtmlBody are nullable, so either body form may be absent.
/// </summary>
public record EmailDetail(
    string Id,
    string ThreadId,
    string From,
    string To,
    string Cc,
    string Bcc,
    string Subject,
    DateTimeOffset Date,
    string Snippet,
    string? TextBody,
    string? HtmlBody,
    bool HasAttachments,
    List<AttachmentInfo> Attachments,
    List<string> LabelIds);

public record AttachmentInfo(
    string AttachmentId,
    string Filename,
    string MimeType,
    long Size);

/// <summary>
/// Pairs a draft's own identifier with the identifier of its message.
/// </summary>
public record DraftSummary(
    string DraftId,
    string MessageId,
    string To,
    string Subject,
    string Snippet);
