using System.Windows.Input;

namespace XRechnung.Suite.Mvvm;

/// <summary>Asynchroner Befehl ohne Parameter; Ausnahmen der Aufgabe werden weitergereicht.</summary>
public sealed class AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : IRefreshableCommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public async void Execute(object? parameter) => await execute();

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Asynchroner Befehl mit Parameter.</summary>
public sealed class AsyncRelayCommand<T>(Func<T?, Task> execute, Func<T?, bool>? canExecute = null) : IRefreshableCommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke(CommandParameter.Convert<T>(parameter)) ?? true;

    public async void Execute(object? parameter) => await execute(CommandParameter.Convert<T>(parameter));

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
