/*
 * Tests AtomicFile.WriteAllText and the IDialogService.Confirm helper. AnsweringDialogs records
 * the request it receives. It answers with the primary button's value for "confirm", or with the
 * given text otherwise. This lets the tests check the button layout and answer mapping without any
 * UI.
 */
using System.Text;
using XRechnung.Suite.Platform;
using XRechnung.Suite.Storage;

namespace XRechnung.Tests.Platform;

public sealed class PlatformTests
{
    private sealed class AnsweringDialogs(string answer) : IDialogService
    {
        public DialogRequest? Request;

        public DialogResponse Show(DialogRequest request)
        {
            Request = request;
            return new DialogResponse(answer == "confirm" ? request.Buttons.Single(b => b.IsPrimary).Value : answer, false);
        }
    }

    [Fact]
    public void Atomic_write_replaces_the_target_and_a_failed_write_keeps_the_old_content()
    {
        using var folder = new TestFolder();
        var path = folder.File("daten.json");
        File.WriteAllText(path, "alt");

        // Encoding.UTF8.GetBytes has no preamble, so an equal result shows that the default writes
        // UTF-8 without a BOM.
        AtomicFile.WriteAllText(path, "neu – ä");
        Assert.Equal(Encoding.UTF8.GetBytes("neu – ä"), File.ReadAllBytes(path));

        var strictAscii = Encoding.GetEncoding("us-ascii", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        // Strict ASCII throws on 'ä'. The old content survives and no temporary file remains in
        // the folder.
        Assert.ThrowsAny<EncoderFallbackException>(() => AtomicFile.WriteAllText(path, "Umlaut ä", true, strictAscii));
        Assert.Equal("neu – ä", File.ReadAllText(path));
        Assert.Equal(["daten.json"], Directory.GetFiles(folder.Path).Select(Path.GetFileName));
    }

    [Fact]
    public void Confirm_is_true_only_for_the_confirm_button()
    {
        var confirming = new AnsweringDialogs("confirm");
        IDialogService dialogs = confirming;

        Assert.True(dialogs.Confirm("Löschen?", "Wirklich?", "Löschen", kind: DialogKind.Warning));
        var request = confirming.Request!;
        Assert.Equal(("Löschen?", "Wirklich?", DialogKind.Warning), (request.Title, request.Message, request.Kind));
        // Cancel comes first and the confirm label second, with exactly one primary button.
        Assert.Equal(["Abbrechen", "Löschen"], request.Buttons.Select(b => b.Text));
        Assert.Equal(1, request.Buttons.Count(b => b.IsPrimary));
        Assert.Equal("Abbrechen", request.Buttons.Single(b => b.IsCancel).Text);
        Assert.Empty(request.Items);

        // Any answer other than the primary button's value gives false, including a plain "ok".
        Assert.False(((IDialogService)new AnsweringDialogs("cancel")).Confirm("Löschen?", "Wirklich?", "Löschen"));
        Assert.False(((IDialogService)new AnsweringDialogs("ok")).Confirm("Löschen?", "Wirklich?", "Löschen"));
    }
}
