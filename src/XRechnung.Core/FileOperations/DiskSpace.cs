namespace XRechnung.Core.FileOperations;

/// <summary>Freier Speicherplatz eines Ordners.</summary>
public static class DiskSpace
{
    /// <summary>Freie Bytes auf dem Laufwerk des Ordners, <c>null</c>, wenn nicht bestimmbar.</summary>
    public static long? TryGetAvailableBytes(string directory)
    {
        try
        {
            // On Unix DriveInfo queries the directory itself, so the right mount is measured.
            return new DriveInfo(directory).AvailableFreeSpace;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
