namespace CourierCli.Abstractions;

/// <summary>
/// Abstraction over OAuth providers (Google, Microsoft) for per-service authentication.
/// </summary>
public interface IAuthProvider
{
    /// <summary>
    /// Provider name for display purposes (e.g. "Google", "Microsoft").
    /// </summary>
    string ProviderName { get; }

    /// <summary>
    /// Authenticates silently using cached tokens if available.
    /// Only opens the browser as a last resort.
    /// </summary>
    Task AuthenticateAsync(CancellationToken ct = default);

    /// <summary>
    /// Forces a fresh login by clearing cached tokens and opening the browser.
    /// </summary>
    Task ForceLoginAsync(CancellationToken ct = default);

    /// <summary>
    /// Clears cached tokens, effectively logging out.
    /// </summary>
    Task LogoutAsync();

    /// <summary>
    /// Returns whether the user is currently authenticated, and as which address.
    /// </summary>
    Task<(bool IsAuthenticated, string? Email)> GetStatusAsync();

    /// <summary>
    /// Creates a mail service client authenticated with this provider.
    /// </summary>
    IMailService CreateMailService();

    /// <summary>
    /// Creates a calendar service client authenticated with this provider.
    /// </summary>
    ICalendarService CreateCalendarService();

    /// <summary>
    /// Creates a contacts service client authenticated with this provider.
    /// </summary>
    IContactsService CreateContactsService();

    /// <summary>
    /// Creates a chat service client authenticated with this provider.
    /// </summary>
    IChatService CreateChatService();
}
