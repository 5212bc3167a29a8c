namespace XRechnung.Suite.Presentation;

/// <summary>Zustand für Farbe und Symbol einer Anzeige; <see cref="Neutral"/> ist der Vorgabewert.</summary>
public enum StatusKind
{
    Neutral,
    Information,
    Success,
    Warning,
    Error,
    Cancelled,
    Trial,
    Valid
}

/// <summary>Eintrag einer Auswahlliste: Wert und Anzeigetext.</summary>
public sealed record FilterOption<T>(T Value, string Label);
