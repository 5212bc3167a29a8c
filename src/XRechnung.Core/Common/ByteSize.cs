using System.Globalization;

namespace XRechnung.Core.Common;

/// <summary>Dateigrößen in deutscher Schreibweise mit dem Faktor 1024.</summary>
public static class ByteSize
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
    private static readonly string[] Units = ["KB", "MB", "GB", "TB"];

    /// <summary>Gerundete Größe, z. B. „1,5 MB“ oder „512 Byte“.</summary>
    public static string Format(long bytes)
    {
        if (Math.Abs(bytes) < 1024)
        {
            return bytes.ToString(German) + " Byte";
        }

        double value = bytes;
        int unit = -1;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return value.ToString("0.#", German) + " " + Units[unit];
    }

    /// <summary>Genaue Größe, z. B. „1.572.864 Byte“.</summary>
    public static string FormatExact(long bytes) => bytes.ToString("N0", German) + " Byte";

    /// <summary>Megabyte (1024 × 1024 Byte) in Byte.</summary>
    public static long FromMegabytes(int megabytes) => megabytes * 1024L * 1024L;
}
