namespace XRechnung.Suite.Deployment;

/// <summary>
/// Terms of use the setup must have accepted before installing.
/// </summary>
/// <param name="Title">Title shown as the section heading.</param>
/// <param name="Version">Version of the terms, e.g. "1.7".</param>
/// <param name="Text">The terms themselves, shown scrollable in the setup window.</param>
public sealed record TermsOfUse(string Title, string Version, string Text);
