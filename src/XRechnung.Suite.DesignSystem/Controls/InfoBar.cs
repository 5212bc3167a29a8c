using System.Windows;
using System.Windows.Controls;
using XRechnung.Suite.Presentation;

namespace XRechnung.Suite.DesignSystem.Controls;

/// <summary>
/// Farbige Hinweisleiste mit Symbol, fettem Titel und umbrochenem Text, eingefärbt nach
/// <see cref="Status"/>. Das Aussehen kommt aus <c>DesignSystem.xaml</c>; ein leerer Titel wird
/// ausgeblendet.
/// </summary>
public sealed class InfoBar : Control
{
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(nameof(Status), typeof(StatusKind), typeof(InfoBar), new PropertyMetadata(StatusKind.Neutral));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(InfoBar), new PropertyMetadata(null));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(InfoBar), new PropertyMetadata(null));

    public StatusKind Status
    {
        get => (StatusKind)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }
}
