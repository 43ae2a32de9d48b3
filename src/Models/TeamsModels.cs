/*
 * Records summarizing chats, chat messages and spaces; nullable fields such as Topic, Created or
 * Description may be missing, and each chat carries its member list.
 */
namespace CourierCli.Models;

using System;
using System.Collections.Generic;

public record ChatSummary(
    string Id,
    string ChatType,
    string? Topic,
    string? LastMessagePreview,
    DateTimeOffset? LastUpdated,
    List<string> Members);

public record ChatMessageSummary(
    string Id,
    string From,
    string Body,
    DateTimeOffset? Created);

public record SpaceInfo(
    string Id,
    string DisplayName,
    string? Description,
    string? GroupName,
    string? MembershipType);
