/*
 * Represents one added PDF while it moves from Checking to Ready or Rejected. ApplyInspection or
 * Reject makes that move, and derived flags and size properties are raised along with it. The
 * owner passes in the remove and move callbacks and sets Position and the CanMove flags, because
 * the item does not know its neighbours.
 */
using XRechnung.Core.AttachmentHandling;
using XRechnung.Core.Common;
using XRechnung.Core.Pdf;
using XRechnung.Suite.Mvvm;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>Eine hinzugefügte PDF-Datei: Prüfzustand, Einbettungsname und Beschreibung.</summary>
public sealed class AttachmentItemViewModel : ObservableObject
{
    /// <summary>
    /// Every item starts as Checking until ApplyInspection or Reject decides its state.
    /// </summary>
    private AttachmentStatus _status = AttachmentStatus.Checking;
    private string? _fileName;
    private string? _description;
    private string? _rejectionReason;
    private int _position;
    private bool _canMoveUp;
    private bool _canMoveDown;

    public AttachmentItemViewModel(string sourcePath, Action<AttachmentItemViewModel> remove, Action<AttachmentItemViewModel, int> move)
    {
        SourcePath = sourcePath;
        // The workspace replaces this with a unique embedding name once the file is checked.
        _fileName = Path.GetFileName(sourcePath);
        RemoveCommand = new RelayCommand(() => remove(this));
        // The direction handed to the owner's move callback is -1 for up and +1 for down; each
        // command is enabled only while its CanMove flag is set.
        MoveUpCommand = new RelayCommand(() => move(this, -1), () => CanMoveUp);
        MoveDownCommand = new RelayCommand(() => move(this, 1), () => CanMoveDown);
    }

    public string SourcePath { get; }

    public string OriginalFileName => Path.GetFileName(SourcePath);

    public AttachmentStatus Status
    {
        get => _status;
        private set
        {
            if (SetProperty(ref _status, value))
            {
                // The three flags are computed from Status, so bindings on them are told only when
                // Status really changes.
                OnPropertiesChanged(nameof(IsReady), nameof(IsRejected), nameof(IsChecking));
            }
        }
    }

    public bool IsReady => Status == AttachmentStatus.Ready;

    public bool IsRejected => Status == AttachmentStatus.Rejected;

    public bool IsChecking => Status == AttachmentStatus.Checking;

    /// <summary>Die geprüfte Datei; nur im Zustand <see cref="AttachmentStatus.Ready"/> gesetzt.</summary>
    public AttachmentSource? Source { get; private set; }

    /// <summary>
    /// Stays 0 until the file is Ready, because Source is null before then.
    /// </summary>
    public long Size => Source?.Length ?? 0;

    public string SizeText => ByteSize.Format(Size);

    /// <summary>Name der Datei in der XRechnung.</summary>
    public string? FileName
    {
        get => _fileName;
        set => SetProperty(ref _fileName, value);
    }

    /// <summary>Optionale Beschreibung des Anhangs.</summary>
    public string? Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    /// <summary>Grund der Ablehnung.</summary>
    public string? RejectionReason
    {
        get => _rejectionReason;
        private set => SetProperty(ref _rejectionReason, value);
    }

    public int Position
    {
        get => _position;
        set => SetProperty(ref _position, value);
    }

    public bool CanMoveUp
    {
        get => _canMoveUp;
        set
        {
            // Makes the bound button ask the command's predicate again, which reads this flag.
            if (SetProperty(ref _canMoveUp, value)) MoveUpCommand.NotifyCanExecuteChanged();
        }
    }

    public bool CanMoveDown
    {
        get => _canMoveDown;
        set
        {
            if (SetProperty(ref _canMoveDown, value)) MoveDownCommand.NotifyCanExecuteChanged();
        }
    }

    public RelayCommand RemoveCommand { get; }

    public RelayCommand MoveUpCommand { get; }

    public RelayCommand MoveDownCommand { get; }

    /// <summary>Übernimmt das Prüfergebnis: angenommen wird die Datei bereit, sonst abgelehnt.</summary>
    public void ApplyInspection(PdfInspectionResult result)
    {
        if (!result.IsAccepted)
        {
            // The null-forgiving operator assumes that a result which is not accepted always
            // carries a reason.
            Reject(result.RejectionReason!);
            return;
        }

        // Source and its size properties are set and announced before Status turns Ready, so
        // anything reacting to IsReady already sees the checked file.
        Source = new AttachmentSource(result.FilePath, result.Length, result.Sha256, result.LastWriteTimeUtc);
        OnPropertiesChanged(nameof(Source), nameof(Size), nameof(SizeText));
        Status = AttachmentStatus.Ready;
    }

    /// <summary>Lehnt die Datei mit dem angegebenen Grund ab.</summary>
    public void Reject(string reason)
    {
        // The reason is set before the status, so a view that shows it on IsRejected already has
        // the text.
        RejectionReason = reason;
        Status = AttachmentStatus.Rejected;
    }
}
