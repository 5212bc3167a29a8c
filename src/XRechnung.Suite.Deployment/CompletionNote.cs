namespace XRechnung.Suite.Deployment;

/// <summary>
/// Note the setup shows after a first-time installation.
/// </summary>
public sealed record CompletionNote(string Title, string Text);
