using CourierCli.Models;

namespace CourierCli.Abstractions;

/// <summary>
/// Abstraction over People/contacts APIs so Google and Microsoft
/// implementations can be swapped independently.
/// </summary>
public interface IContactsService
{
    /// <summary>
    /// maxResults defaults to 10; each implementation decides how it caps or pages results.
    /// </summary>
    Task<List<PersonInfo>> SearchPeopleAsync(string query, int maxResults = 10);
}
