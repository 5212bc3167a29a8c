/*
 * Holds the main window's notifications in an observable collection. Each Notification gets a
 * dismiss callback, and its command calls it with the notification itself; the center supplies a
 * callback that removes exactly that instance from the collection.
 */
using System.Collections.ObjectModel;
using XRechnung.Suite.Mvvm;
using XRechnung.Suite.Platform;

namespace XRechnung.PdfEmbedder.Services;

/// <summary>Eine angezeigte Benachrichtigung mit dem Befehl zum Schließen.</summary>
public sealed class Notification
{
    public Notification(string message, NotificationKind kind, Action<Notification> dismiss)
    {
        Message = message;
        Kind = kind;
        // The lambda captures this, so the command always dismisses its own notification.
        DismissCommand = new RelayCommand(() => dismiss(this));
    }

    public string Message { get; }

    public NotificationKind Kind { get; }

    public RelayCommand DismissCommand { get; }
}

/// <summary>Die Benachrichtigungen des Hauptfensters; jede lässt sich einzeln schließen.</summary>
public sealed class NotificationCenter : INotificationService
{
    public ObservableCollection<Notification> Items { get; } = [];

    public void Notify(string message, NotificationKind kind) => Items.Add(new Notification(message, kind, item => Items.Remove(item)));
}
