/*
 * A single wizard step with a fixed number, title, description and navigation command, plus an
 * observable progress state and an enabled flag. Bindings use the derived IsCurrent, IsCompleted
 * and IsUpcoming flags, which follow State.
 */
using XRechnung.Suite.Mvvm;
using XRechnung.Suite.Presentation;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>Ein Schritt im Assistenten.</summary>
public sealed class StepItemViewModel(int number, string title, string description, IRefreshableCommand navigateCommand)
    : ObservableObject
{
    public int Number { get; } = number;
    public string Title { get; } = title;
    public string Description { get; } = description;
    public IRefreshableCommand NavigateCommand { get; } = navigateCommand;

    private StepState _state;
    /// <summary>
    /// The three derived flags have no backing fields, so a real state change raises their
    /// notifications explicitly. Assigning the same state raises nothing.
    /// </summary>
    public StepState State
    {
        get => _state;
        set
        {
            if (SetProperty(ref _state, value))
            {
                OnPropertiesChanged(
                    nameof(IsCurrent),
                    nameof(IsCompleted),
                    nameof(IsUpcoming));
            }
        }
    }

    public bool IsCurrent => State == StepState.Current;
    public bool IsCompleted => State == StepState.Completed;
    public bool IsUpcoming => State == StepState.Upcoming;

    /// <summary>
    /// Whether the step can be used is kept separate from State, so an upcoming step may still be
    /// enabled or a completed one disabled.
    /// </summary>
    private bool _isEnabled;
    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }

    /// <summary>Kennzeichnung für den letzten Schritt.</summary>
    public bool IsLast { get; init; }
}
