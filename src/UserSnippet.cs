/*
 * Named code snippet; FilePath defaults to null when not supplied.
 */
namespace GScriptStudio;

public sealed record UserSnippet(string Name, string Description, string Code, string? FilePath = null);
