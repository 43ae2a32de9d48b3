/*
 * Finds people for the signed-in user through Graph. It first tries the ranked /me/people list
 * and, if that fails or returns nothing, falls back to a directory search on display name across
 * the organisation. Both paths map their results into the same PersonInfo record.
 */
using CourierCli.Abstractions;
using CourierCli.Models;
using Microsoft.Graph;

namespace CourierCli.Providers.Microsoft;

public class MicrosoftContactsService : IContactsService
{
    private readonly GraphServiceClient _graph;

    public MicrosoftContactsService(GraphServiceClient graph)
    {
        _graph = graph;
    }

    public async Task<List<PersonInfo>> SearchPeopleAsync(string query, int maxResults = 10)
    {
        // Try the /people endpoint first (works for frequently contacted people)
        try
        {
            var peopleResult = await _graph.Me.People.GetAsync(config =>
            {
                config.QueryParameters.Search = $"\"{query}\"";
                config.QueryParameters.Top = maxResults;
            });

            // An empty result counts as a miss, so the method still goes on to the directory
            // search.
            if (peopleResult?.Value is { Count: > 0 })
            {
                // Only the first scored email address is kept.
                return peopleResult.Value.Select(p => new PersonInfo(
                    Id: p.Id ?? "",
                    DisplayName: p.DisplayName ?? "",
                    Email: p.ScoredEmailAddresses?.FirstOrDefault()?.Address,
                    JobTitle: p.JobTitle,
                    Department: p.Department
                )).ToList();
            }
        }
        catch
        {
            // Search not available for this person — fall through to directory search
        }

        // Fall back to directory search (org-wide)
        var dirResult = await _graph.Users.GetAsync(config =>
        {
            config.QueryParameters.Search = $"\"displayName:{query}\"";
            config.QueryParameters.Top = maxResults;
            config.QueryParameters.Select = ["id", "displayName", "mail", "jobTitle", "department"];
            // Graph accepts $search on users only as an advanced query, which needs this header
            // together with $count.
            config.Headers.Add("ConsistencyLevel", "eventual");
            config.QueryParameters.Count = true;
        });

        if (dirResult?.Value == null)
            return [];

        return dirResult.Value.Select(u => new PersonInfo(
            Id: u.Id ?? "",
            DisplayName: u.DisplayName ?? "",
            Email: u.Mail,
            JobTitle: u.JobTitle,
            Department: u.Department
        )).ToList();
    }
}
