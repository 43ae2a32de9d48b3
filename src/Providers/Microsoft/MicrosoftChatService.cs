/*
 * Wraps one injected Microsoft Graph client to serve the signed-in user's chats: listing and
 * reading chats, sending to them, opening a one-on-one chat, and listing, reading and posting in
 * Teams channels. Each method sends its Graph request and maps the SDK models into the program's
 * summary records, putting placeholders in place of null fields. Channels are addressed by a
 * compound "teamId/channelId" string. ListSpacesAsync builds that string and ParseSpaceId splits
 * it again, so ids from the listing can be passed straight to the channel read and post methods.
 * Both message readers keep only items of type Message and share one conversion that strips HTML
 * tags.
 */
using CourierCli.Abstractions;
using CourierCli.Models;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Teams.Item.Channels.Item.Messages;

namespace CourierCli.Providers.Microsoft;

public class MicrosoftChatService : IChatService
{
    private readonly GraphServiceClient _graph;

    public MicrosoftChatService(GraphServiceClient graph)
    {
        _graph = graph;
    }

    public async Task<List<ChatSummary>> ListChatsAsync(int maxResults = 50)
    {
        var result = await _graph.Me.Chats.GetAsync(config =>
        {
            config.QueryParameters.Top = maxResults;
            // Members is a navigation property, so without this expansion it comes back null and
            // every summary's member list would be empty.
            config.QueryParameters.Expand = ["members"];
        });

        if (result?.Value == null)
            return [];

        // Only AadUserConversationMember entries contribute names. A member without a display name
        // falls back to its id, and one with neither is dropped.
        return result.Value.Select(c => new ChatSummary(
            Id: c.Id ?? "",
            ChatType: c.ChatType?.ToString() ?? "unknown",
            Topic: c.Topic ?? "(no topic)",
            LastMessagePreview: c.LastMessagePreview?.Body?.Content,
            LastUpdated: c.LastUpdatedDateTime,
            Members: c.Members?.OfType<AadUserConversationMember>()
                .Select(m => m.DisplayName ?? m.Id ?? "")
                .Where(n => !string.IsNullOrEmpty(n))
                .ToList() ?? []
        )).ToList();
    }

    public async Task<List<ChatMessageSummary>> GetChatMessagesAsync(string chatId, int maxResults = 50)
    {
        var result = await _graph.Me.Chats[chatId].Messages.GetAsync(config =>
        {
            config.QueryParameters.Top = maxResults;
            // Newest first, so Top takes the most recent maxResults items; the type filter runs
            // afterwards, so fewer than maxResults summaries can come back.
            config.QueryParameters.Orderby = ["createdDateTime desc"];
        });

        if (result?.Value == null)
            return [];

        return result.Value
            .Where(m => m.MessageType == ChatMessageType.Message)
            .Select(ToChatMessageSummary)
            .ToList();
    }

    public async Task<string> SendChatMessageAsync(string chatId, string message)
    {
        var chatMessage = new ChatMessage
        {
            Body = new ItemBody
            {
                ContentType = BodyType.Text,
                Content = message
            }
        };

        var result = await _graph.Me.Chats[chatId].Messages.PostAsync(chatMessage);
        // A null response yields an empty id instead of an exception.
        return result?.Id ?? "";
    }

    public async Task<string> FindOrCreateChatAsync(string userId)
    {
        // Only the id is requested, because the signed-in user must be bound as the first member
        // of the new chat.
        var me = await _graph.Me.GetAsync(config => config.QueryParameters.Select = ["id"]);
        var myId = me?.Id ?? throw new InvalidOperationException("Could not determine current user ID.");

        var chat = new Chat
        {
            ChatType = ChatType.OneOnOne,
            Members =
            [
                new AadUserConversationMember
                {
                    // Both members are bound by a Graph v1.0 users URL. userId is inserted into it
                    // exactly as given.
                    Roles = ["owner"],
                    AdditionalData = new Dictionary<string, object>
                    {
                        ["user@odata.bind"] = $"https://graph.microsoft.com/v1.0/users('{myId}')"
                    }
                },
                new AadUserConversationMember
                {
                    Roles = ["owner"],
                    AdditionalData = new Dictionary<string, object>
                    {
                        ["user@odata.bind"] = $"https://graph.microsoft.com/v1.0/users('{userId}')"
                    }
                }
            ]
        };

        // For a one-on-one chat whose two members already share one, Graph returns the existing
        // chat, which is how this method both finds and creates.
        var result = await _graph.Chats.PostAsync(chat);
        return result?.Id ?? throw new InvalidOperationException("Failed to create or find chat.");
    }

    // --- Teams channel methods ---

    /// <summary>
    /// Lists teams the user has joined and their channels.
    /// Returns a flat list of spaces with format "teamId/channelId".
    /// </summary>
    public async Task<List<SpaceInfo>> ListSpacesAsync()
    {
        var teamsResult = await _graph.Me.JoinedTeams.GetAsync();
        if (teamsResult?.Value == null)
            return [];

        var spaces = new List<SpaceInfo>();
        foreach (var team in teamsResult.Value)
        {
            // One extra request per joined team. The team id is assumed non-null here.
            var channels = await _graph.Teams[team.Id!].Channels.GetAsync();
            if (channels?.Value == null)
                continue;

            foreach (var channel in channels.Value)
            {
                // The compound id is the exact form that ParseSpaceId later expects.
                spaces.Add(new SpaceInfo(
                    Id: $"{team.Id}/{channel.Id}",
                    DisplayName: channel.DisplayName ?? "(unnamed)",
                    Description: channel.Description,
                    GroupName: team.DisplayName,
                    MembershipType: channel.MembershipType?.ToString()
                ));
            }
        }

        return spaces;
    }

    /// <summary>
    /// Gets recent messages from a Teams channel.
    /// spaceId must be in format "teamId/channelId".
    /// </summary>
    public async Task<List<ChatMessageSummary>> GetSpaceMessagesAsync(string spaceId, int maxResults = 50)
    {
        var (teamId, channelId) = ParseSpaceId(spaceId);
        var result = await _graph.Teams[teamId].Channels[channelId].Messages.GetAsync(config =>
        {
            // No ordering is requested, so the messages come back in whatever order Graph returns
            // them.
            config.QueryParameters.Top = maxResults;
        });

        if (result?.Value == null)
            return [];

        return result.Value
            .Where(m => m.MessageType == ChatMessageType.Message)
            .Select(ToChatMessageSummary)
            .ToList();
    }

    /// <summary>
    /// Posts a message to a Teams channel.
    /// spaceId must be in format "teamId/channelId".
    /// </summary>
    public async Task<string> PostSpaceMessageAsync(string spaceId, string message)
    {
        var (teamId, channelId) = ParseSpaceId(spaceId);
        var chatMessage = new ChatMessage
        {
            Body = new ItemBody
            {
                ContentType = BodyType.Text,
                Content = message
            }
        };

        var result = await _graph.Teams[teamId].Channels[channelId].Messages.PostAsync(chatMessage);
        return result?.Id ?? "";
    }

    /// <summary>
    /// Parses a compound space ID "teamId/channelId" into its components.
    /// </summary>
    private static (string teamId, string channelId) ParseSpaceId(string spaceId)
    {
        // With at most two parts, only the first slash splits: "a/b/c" gives team "a" and channel
        // "b/c". "abc" gives one part and throws. "a/" passes with an empty channel id.
        var parts = spaceId.Split('/', 2);
        if (parts.Length != 2)
            throw new ArgumentException($"Invalid space ID '{spaceId}'. Expected format: 'teamId/channelId'.");
        return (parts[0], parts[1]);
    }

    private static ChatMessageSummary ToChatMessageSummary(ChatMessage msg)
    {
        // The sender name falls back from user to application to "unknown", which covers messages
        // posted by bots.
        var from = msg.From?.User?.DisplayName
                   ?? msg.From?.Application?.DisplayName
                   ?? "unknown";

        var content = msg.Body?.Content ?? "";
        // The regex only removes tags. Entities such as &amp; stay as they are, and the result is
        // trimmed.
        if (msg.Body?.ContentType == BodyType.Html)
            content = System.Text.RegularExpressions.Regex.Replace(content, "<[^>]+>", "").Trim();

        return new ChatMessageSummary(
            Id: msg.Id ?? "",
            From: from,
            Body: content,
            Created: msg.CreatedDateTime
        );
    }
}
