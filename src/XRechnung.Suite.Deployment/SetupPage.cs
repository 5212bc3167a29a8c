/*
 * Lists the pages of the setup flow, each with an explicit integer value.
 */
namespace XRechnung.Suite.Deployment;

/// <summary>Seiten des Einrichtungsablaufs.</summary>
public enum SetupPage
{
    Welcome = 0,
    Terms = 1,
    Options = 2,
    Installing = 3,
    Done = 4,
    Error = 5,
    Blocked = 6,
}
