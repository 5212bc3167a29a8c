namespace XRechnung.Suite.Platform;

/// <summary>Modale Dialoge der Oberfläche.</summary>
public interface IDialogService
{
    /// <summary>Zeigt den Dialog und liefert die Wahl des Anwenders.</summary>
    DialogResponse Show(DialogRequest request);

    /// <summary>Fragt nach; <c>true</c> nur, wenn die Bestätigungsschaltfläche gewählt wurde.</summary>
    bool Confirm(string title, string message, string confirm, string cancel = "Abbrechen", DialogKind kind = DialogKind.Question) =>
        Show(new DialogRequest
        {
            Title = title,
            Message = message,
            Kind = kind,
            Buttons = [new DialogButton(cancel, "cancel", IsCancel: true), new DialogButton(confirm, "confirm", IsPrimary: true)],
        }).Is("confirm");

    /// <summary>Zeigt eine Meldung mit „OK“ und optionalen technischen Details.</summary>
    void ShowMessage(string title, string message, DialogKind kind, string? details = null) =>
        Show(new DialogRequest { Title = title, Message = message, Kind = kind, Details = details });
}

/// <summary>Inhalt eines Dialogs.</summary>
public sealed class DialogRequest
{
    public string Title { get; init; } = string.Empty;

    public string? Message { get; init; }

    public DialogKind Kind { get; init; }

    /// <summary>Aufzählungspunkte unter der Meldung; nie <c>null</c>.</summary>
    public IReadOnlyList<string> Items { get; init; } = [];

    /// <summary>Text eines Bestätigungskästchens; ohne Text wird keines gezeigt.</summary>
    public string? CheckboxText { get; init; }

    /// <summary>Die Hauptschaltfläche ist erst nach dem Ankreuzen aktiv.</summary>
    public bool CheckboxRequiredForPrimary { get; init; }

    /// <summary>Technische Details (aufklappbar).</summary>
    public string? Details { get; init; }

    /// <summary>Schaltflächen; leer bedeutet ein einzelnes „OK“.</summary>
    public IReadOnlyList<DialogButton> Buttons { get; init; } = [];
}

/// <summary>Eine Schaltfläche eines Dialogs mit dem Wert, den sie zurückgibt.</summary>
public sealed record DialogButton(string Text, string Value, bool IsPrimary = false, bool IsDanger = false, bool IsCancel = false, bool IsSecure = false);

/// <summary>Gewählter Wert und Zustand des Bestätigungskästchens.</summary>
public sealed record DialogResponse(string Value, bool CheckboxChecked)
{
    public bool Is(string value) => string.Equals(Value, value, StringComparison.Ordinal);
}

/// <summary>Art eines Dialogs (Symbol und Farbe).</summary>
public enum DialogKind
{
    Information = 0,
    Question,
    Success,
    Warning,
    Error,
    Destructive,
    Secure
}
