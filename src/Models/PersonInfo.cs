/*
 * Immutable record of a person: id, display name, optional email, title, department.
 */
namespace CourierCli.Models;

public record PersonInfo(
	string Id,
	string DisplayName,
	string? Email,
	string? JobTitle,
	string? Department);
