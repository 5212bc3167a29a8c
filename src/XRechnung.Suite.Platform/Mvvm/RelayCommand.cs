using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;

namespace XRechnung.Suite.Mvvm;

/// <summary>Befehl, dessen Ausführbarkeit auf Anforderung neu abgefragt wird.</summary>
public interface IRefreshableCommand : ICommand
{
    /// <summary>Meldet der Oberfläche, dass <see cref="ICommand.CanExecute"/> neu abzufragen ist.</summary>
    void NotifyCanExecuteChanged();
}

/// <summary>Befehl ohne Parameter.</summary>
public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : IRefreshableCommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute();

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Befehl mit Parameter; aus XAML übergebene Zeichenketten werden in Aufzählungs- und Zahlentypen umgewandelt.</summary>
public sealed class RelayCommand<T>(Action<T?> execute, Func<T?, bool>? canExecute = null) : IRefreshableCommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke(CommandParameter.Convert<T>(parameter)) ?? true;

    public void Execute(object? parameter) => execute(CommandParameter.Convert<T>(parameter));

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Umwandlung des Befehlsparameters in den erwarteten Typ.</summary>
internal static class CommandParameter
{
    public static T? Convert<T>(object? parameter)
    {
        if (parameter is T value)
        {
            return value;
        }

        if (parameter is string text && !string.IsNullOrWhiteSpace(text))
        {
            // XAML passes CommandParameter="License" or "2" as a string.
            return (T?)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }

        return default;
    }
}
