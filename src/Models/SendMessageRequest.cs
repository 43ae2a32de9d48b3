/*
 * Carries the fields for sending one message; Cc, Bcc and attachments are optional.
 */
using System.Collections.Generic;

namespace CourierCli.Models;

public record SendMessageRequest(
    string To,
    string Subject,
    string Body,
    string? Cc = null,
    string? Bcc = null,
    IReadOnlyList<string>? AttachmentPaths = null);
