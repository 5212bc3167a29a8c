/*
 * Supplies WPF binding converters that turn bools, null or blank values, counts and collections,
 * string matches and numeric thresholds into Visibility or bool. The Visibility converters (except
 * EqualsToVisibilityConverter) share BoolToVisibilityConverter.IsInvert, so a ConverterParameter
 * of "invert" in any casing flips the result before it is mapped to Visible or Collapsed. Only
 * BoolToVisibilityConverter, InverseBoolConverter and EqualsToBoolConverter map values back. The
 * other ConvertBack methods return Binding.DoNothing, so those bindings flow one way only.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace XRechnung.Suite.DesignSystem.Converters;

/// <summary>
/// Bool → Visibility (true = Visible, sonst Collapsed).
/// Parameter „invert“ kehrt die Zuordnung um.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-bool value counts as false, so it yields Collapsed, or Visible when the
        // parameter is "invert".
        var flag = value is bool b && b;
        if (IsInvert(parameter)) flag = !flag;
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Hidden and Collapsed both map back to false, and only Visible gives true.
        var visible = value is Visibility v && v == Visibility.Visible;
        return IsInvert(parameter) ? !visible : visible;
    }

    /// <summary>
    /// This is a case-insensitive match against that exact word. Any non-string parameter,
    /// including null, means no inversion.
    /// </summary>
    internal static bool IsInvert(object parameter)
        => string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase);
}

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Null and non-bool values are treated as false and so become true, and both directions apply
    /// the same negation.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);
}

/// <summary>Blendet ein Element ein, sobald ein String-/Referenz-Wert vorhanden ist.</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A string counts as present only if it has a non-whitespace character: "  " gives
        // Collapsed, "a" gives Visible. Any other non-null object counts as present.
        var present = value is not null && (value is not string s || !string.IsNullOrWhiteSpace(s));
        if (BoolToVisibilityConverter.IsInvert(parameter)) present = !present;
        return present ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}

/// <summary>
/// Blendet ein Element ein, sobald eine Sammlung Einträge enthält oder
/// ein Zähler (int) positiv ist.
/// </summary>
public sealed class CountToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The order of the cases matters. int is checked first, and ICollection comes before
        // IEnumerable so that Count is used where it exists. Only a bare IEnumerable is probed, by
        // starting an enumeration and reading one element. Examples: 0 gives false, a list with 2
        // entries gives true, the string "x" gives true through IEnumerable, and null or a long
        // gives false.
        var hasItems = value switch
        {
            int n => n > 0,
            ICollection c => c.Count > 0,
            IEnumerable e => e.GetEnumerator().MoveNext(),
            _ => false,
        };
        if (BoolToVisibilityConverter.IsInvert(parameter)) hasItems = !hasItems;
        return hasItems ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}

/// <summary>
/// Vergleicht den Model-String mit einem Parameter-String (z. B. für RadioButton-Bindungen);
/// ConvertBack liefert den Parameter im Zieltyp.
/// </summary>
public sealed class EqualsToBoolConverter : IValueConverter
{
    /// <summary>
    /// Both sides are compared as their ToString text with ordinal, case-sensitive equality, so an
    /// enum value Draft matches parameter "Draft" but not "draft". Null on either side gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not null && parameter is not null
           && string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a checked state pushes a value back. Unchecking returns DoNothing, so in a group of
        // RadioButtons the source is not cleared when another option gets selected.
        if (value is not bool b || !b || parameter is null)
            return System.Windows.Data.Binding.DoNothing;

        // Nullable targets such as int? are unwrapped first, so the parameter is converted to int.
        // Enum targets are parsed by name from the parameter text, and other types are converted
        // with invariant culture.
        var t = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (t.IsEnum) return Enum.Parse(t, parameter.ToString()!);
        return System.Convert.ChangeType(parameter, t, CultureInfo.InvariantCulture);
    }
}

/// <summary>Blendet ein Element ein, wenn der Model-String dem Parameter entspricht.</summary>
public sealed class EqualsToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is not null && parameter is not null
           && string.Equals(value.ToString(), parameter.ToString(), StringComparison.Ordinal)
            ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}

/// <summary>Zahlenvergleich (Wert &lt; Parameter, invariant geparst); liefert bool oder Visibility.</summary>
public sealed class LessThanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A missing parameter means a threshold of 0. The text is parsed with invariant culture,
        // so "0.5" means one half whatever the UI culture is.
        var threshold = double.Parse(parameter?.ToString() ?? "0", CultureInfo.InvariantCulture);
        // Only a boxed double is compared: value 0.3 with parameter "0.5" gives true, while an int
        // 0 gives false.
        var ok = value is double d && d < threshold;
        // The return type follows the binding target: Visible or Collapsed for Visibility
        // properties, otherwise the bool itself.
        if (targetType == typeof(Visibility))
            return ok ? Visibility.Visible : Visibility.Collapsed;
        return ok;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
