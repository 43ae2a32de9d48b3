using CourierCli.Models;

namespace CourierCli.Abstractions;

/// <summary>
/// Abstraction over chat/messaging APIs so Google Chat and Microsoft Teams
/// implementations can be swapped independently.
/// </summary>
public interface IChatService
{
    /// <summary>List chats/conversations with preview text.</summary>
    Task<List<ChatSummary>> ListChatsAsync(int maxResults = 50);

    /// <summary>List recent messages in a chat.</summary>
    Task<List<ChatMessageSummary>> GetChatMessagesAsync(string chatId, int maxResults = 50);

    /// <summary>Send a message to an existing chat.</summary>
    Task<string> SendChatMessageAsync(string chatId, string message);

    /// <summary>Find or create a DM chat with this user.</summary>
    Task<string> FindOrCreateChatAsync(string userId);

    /// <summary>List available spaces/teams (Google Chat spaces / Teams chat threads).</summary>
    Task<List<SpaceInfo>> ListSpacesAsync();

    /// <summary>List messages in a space or channel.</summary>
    Task<List<ChatMessageSummary>> GetSpaceMessagesAsync(string spaceId, int maxResults = 50);

    /// <summary>Post a message to a space/channel.</summary>
    Task<string> PostSpaceMessageAsync(string spaceId, string message);
}
