namespace XRechnung.Suite.Platform;

/// <summary>Zeitgeber.</summary>
public interface IClock
{
    DateTimeOffset Now { get; }
}

/// <summary>Die Systemzeit dieses Computers.</summary>
public sealed class SystemClock : IClock
{
    public DateTimeOffset Now => DateTimeOffset.Now;
}

/// <summary>Angaben zur Sitzung.</summary>
public interface IEnvironmentInfo
{
    string UserName { get; }

    string MachineName { get; }
}

/// <summary>Benutzer- und Computername aus <see cref="Environment"/>.</summary>
public sealed class EnvironmentInfo : IEnvironmentInfo
{
    public string UserName => Environment.UserName;

    public string MachineName => Environment.MachineName;
}
