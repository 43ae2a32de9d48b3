/*
 * Account settings: an optional default name plus entries keyed case-insensitively, each with
 * email and provider.
 */
namespace CourierCli.Models;

public class AccountManifest
{
	public string? DefaultAccount { get; set; }
	public Dictionary<string, AccountEntry> Accounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public class AccountEntry
{
	public string? Email { get; set; }
	public string Provider { get; set; } = "google";
}
