using System.Text.Json;
using CourierCli.Models;

namespace CourierCli.Output;

/// <summary>
/// Determines the output format for CLI commands.
/// </summary>
public enum OutputMode
{
    /// <summary>
    /// Plain human-readable output, listed first, so it is the default value of this enum.
    /// </summary>
    Text,
    Json,
    Jsonl
}
