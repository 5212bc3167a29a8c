/*
 * Wraps WPF clipboard reads and writes in a retry loop, because the clipboard throws COMException
 * while another process holds it open. Reads return null or an empty list when nothing usable is
 * there or every attempt failed, and writes give up silently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using XRechnung.Suite.Platform;

namespace XRechnung.Suite.DesignSystem.Services;

/// <summary>
/// Konkrete <see cref="IClipboardService"/>-Implementierung für die
/// WPF-Shell: <see cref="System.Windows.Clipboard"/> mit kurzem Retry bei
/// CLIPBRD_E_CANT_OPEN (Sperre durch andere Anwendungen).
/// </summary>
public sealed class WpfClipboardService : IClipboardService
{
    public void SetText(string text)
    {
        Retry(() => Clipboard.SetText(text));
    }

    public string TryGetText()
    {
        string result = null;
        Retry(() => result = Clipboard.ContainsText() ? Clipboard.GetText() : null);
        return result;
    }

    public IReadOnlyList<string> TryGetFileDropList()
    {
        IReadOnlyList<string> result = Array.Empty<string>();
        Retry(() =>
        {
            if (Clipboard.ContainsFileDropList())
            {
                var dropList = Clipboard.GetFileDropList();
                // The StringCollection is copied into a List so callers get a plain read-only list
                // of strings.
                result = dropList.Cast<string>().ToList();
            }
        });
        return result;
    }

    private static void Retry(Action action)
    {
        // Up to five attempts are made: the first four failures each sleep 40 ms and the fifth
        // returns without rethrowing, so a call that keeps failing waits about 160 ms. Exceptions
        // other than COMException are not caught.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (COMException) when (attempt < 4)
            {
                // Zwischenablage momentan von anderer Anwendung gesperrt.
                Thread.Sleep(40);
            }
            catch (COMException)
            {
                return;
            }
        }
    }
}
