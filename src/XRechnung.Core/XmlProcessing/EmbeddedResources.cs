using System.Reflection;

namespace XRechnung.Core.XmlProcessing;

/// <summary>
/// Zugriff auf die in diese Assembly eingebetteten Ressourcen. Gesucht wird mit
/// normalisierten Namen mit <c>/</c>-Trennung.
/// </summary>
internal static class EmbeddedResources
{
    /// <summary>
    /// Resources come only from the assembly holding this class, and lookups are ordinal, so case
    /// must match exactly. If two manifest names become equal once backslashes turn into '/',
    /// ToDictionary throws on first lookup. Lazy then caches that exception and rethrows it on
    /// every later call. The caller disposes any stream returned.
    /// </summary>
    private static readonly Assembly Assembly = typeof(EmbeddedResources).Assembly;

    // Die Ressourcenliste wird genau einmal aufgebaut und hier nachgeschlagen.
    // Dabei werden Backslashes in den Namen zu '/' normalisiert.
    private static readonly Lazy<Dictionary<string, string>> ResourceMap = new(() =>
        Assembly.GetManifestResourceNames()
            .ToDictionary(name => name.Replace('\\', '/'), name => name, StringComparer.Ordinal));

    /// <summary>
    /// Öffnet die Ressource oder liefert stillschweigend <c>null</c>, wenn sie nicht
    /// bekannt ist — anders als <see cref="Open"/>.
    /// </summary>
    /// <param name="normalizedName">normalisierter Name mit <c>/</c>-Trennung.</param>
    /// <returns>Eingebettete Ressource oder <c>null</c>.</returns>
    public static Stream? TryOpen(string normalizedName) =>
        ResourceMap.Value.TryGetValue(normalizedName, out string? actualName)
            ? Assembly.GetManifestResourceStream(actualName)
            : null;

    /// <summary>
    /// Öffnet die Ressource mit diesem normalisierten Namen; wirft eine verständliche
    /// Meldung statt <c>null</c>, wenn sie nicht mit eingebaut ist.
    /// </summary>
    /// <param name="normalizedName">normalisierter Name mit <c>/</c>-Trennung.</param>
    public static Stream Open(string normalizedName) =>
        TryOpen(normalizedName)
        ?? throw new InvalidOperationException(
            $"Eingebettete Ressource fehlt: {normalizedName}. Die Installation ist unvollständig.");
}
