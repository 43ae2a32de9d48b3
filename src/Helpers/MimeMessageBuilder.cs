/*
 * Builds MimeKit messages for sending and replying, and encodes a finished message as base64url
 * text. CreateMessage and CreateReply each return a new MimeMessage, and ParseAddresses turns a
 * delimited recipient string into addresses for To, Cc and Bcc. ToBase64UrlSafe is a separate last
 * step that serializes any message, so callers build first and encode afterwards.
 */
using MimeKit;
using MimeKit.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CourierCli.Helpers;

public static class MimeMessageBuilder
{
    /// <summary>
    /// Creates a new MIME message for sending.
    /// </summary>
    public static MimeMessage CreateMessage(
        string from,
        string to,
        string subject,
        string body,
        string? cc = null,
        string? bcc = null,
        IEnumerable<string>? attachmentPaths = null)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(from));

        foreach (var addr in ParseAddresses(to))
            message.To.Add(addr);

        if (!string.IsNullOrEmpty(cc))
            foreach (var addr in ParseAddresses(cc))
                message.Cc.Add(addr);

        if (!string.IsNullOrEmpty(bcc))
            foreach (var addr in ParseAddresses(bcc))
                message.Bcc.Add(addr);

        message.Subject = subject;

        var builder = new BodyBuilder
        {
            TextBody = body
        };

        if (attachmentPaths != null)
        {
            foreach (var path in attachmentPaths)
            {
                // Each path is checked before it is added, so a missing file throws
                // FileNotFoundException and no message is returned.
                if (!File.Exists(path))
                    throw new FileNotFoundException($"Attachment not found: {path}");

                builder.Attachments.Add(path);
            }
        }

        message.Body = builder.ToMessageBody();
        return message;
    }

    /// <summary>
    /// Creates a reply message with proper threading headers.
    /// </summary>
    public static MimeMessage CreateReply(
        string from,
        string originalFrom,
        string originalMessageId,
        string originalSubject,
        string body,
        string? originalReferences = null)
    {
        var message = new MimeMessage();
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse(originalFrom));

        // The case-insensitive check keeps "re: Hi" unchanged but turns "Hi" into "Re: Hi", so the
        // prefix is never doubled.
        message.Subject = originalSubject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase)
            ? originalSubject
            : $"Re: {originalSubject}";

        // Set threading headers
        message.InReplyTo = originalMessageId;

        // The earlier reference chain is copied first and the replied-to id is appended after it,
        // so that id always ends the chain.
        if (!string.IsNullOrEmpty(originalReferences))
            message.References.AddRange(MimeUtils.EnumerateReferences(originalReferences));
        message.References.Add(originalMessageId);

        message.Body = new TextPart("plain") { Text = body };

        return message;
    }

    /// <summary>
    /// Converts a MimeMessage to base64url-encoded string (required by Gmail API).
    /// </summary>
    public static string ToBase64UrlSafe(MimeMessage message)
    {
        using var stream = new MemoryStream();
        message.WriteTo(stream);
        var base64 = Convert.ToBase64String(stream.ToArray());

        // Convert to base64url: replace +, /, and padding
        return base64
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    private static IEnumerable<InternetAddress> ParseAddresses(string addresses)
    {
        return addresses.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a => MailboxAddress.Parse(a));
    }
}
