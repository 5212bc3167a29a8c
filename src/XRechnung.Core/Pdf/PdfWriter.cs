using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace XRechnung.Core.Pdf;

/// <summary>
/// Zeichenkette des PDF-Standards (ISO 32000-1:2008, § 7.3.4.2).
/// </summary>
internal sealed class PdfString(byte[] raw) : PdfObject
{
    /// <summary>
    /// Ursprüngliche Darstellung der Zeichenkette.
    /// </summary>
    public byte[] Raw { get; } = raw;

    /// <summary>
    /// Bildet eine ASCII-Zeichenkette in Klammerdarstellung ab, die Klammern maskiert.
    /// </summary>
    /// <param name="text">Text.</param>
    public static PdfString FromAscii(string text)
    {
        // Encoding.ASCII turns non-ASCII characters into '?'. "a(b" becomes "(a\(b)".
        var literal = new StringBuilder("(");
        foreach (var character in text)
        {
            // Klammern und Rueckstrich muessen in der Zeichenkette maskiert werden.
            if (character == '(' || character == ')' || character == '\\')
            {
                literal.Append('\\');
            }

            literal.Append(character);
        }

        return new PdfString(Encoding.ASCII.GetBytes(literal.Append(')').ToString()));
    }

    /// <inheritdoc />
    public override void WriteTo(PdfOutput output) => output.Write(Raw);
}

/// <summary>
/// Indirekter Verweis auf ein Indirektes Objekt einer PDF-Datei (ISO 32000-1:2008, § 7.3.10).
/// </summary>
internal sealed class PdfReference(int number, int generation) : PdfObject
{
    /// <summary>
    /// Objektnummer.
    /// </summary>
    public int Number { get; } = number;

    /// <summary>
    /// Generationsnummer.
    /// </summary>
    public int Generation { get; } = generation;

    /// <inheritdoc />
    public override void WriteTo(PdfOutput output) => output.Write($"{Number} {Generation} R");
}

/// <summary>
/// Feld eines PDF-Dokuments (ISO 32000-1:2008, § 7.3.6).
/// </summary>
internal sealed class PdfArray(List<PdfObject> items) : PdfObject
{
    /// <summary>
    /// Elemente des Objekts.
    /// </summary>
    public List<PdfObject> Items { get; } = items;

    /// <inheritdoc />
    public override void WriteTo(PdfOutput output)
    {
        // Items are separated by single spaces. An empty array is written as "[]".
        output.Write("[");
        for (var index = 0; index < Items.Count; index++)
        {
            if (index > 0)
            {
                output.Write(" ");
            }

            Items[index].WriteTo(output);
        }

        output.Write("]");
    }
}

/// <summary>
/// Dictionary eines PDF-Dokuments (ISO 32000-1:2008, § 7.3.7).
/// </summary>
internal sealed class PdfDictionary : PdfObject
{
    private readonly List<KeyValuePair<PdfName, PdfObject>> _entries;

    /// <summary>
    /// Erzeugt ein Dictionary mit den angegebenen Einträgen.
    /// </summary>
    /// <param name="entries">Einträge; ohne Angabe ein leeres Dictionary.</param>
    public PdfDictionary(List<KeyValuePair<PdfName, PdfObject>>? entries = null)
    {
        // The given list is used as is, not copied, so later changes to it show up here.
        _entries = entries ?? new List<KeyValuePair<PdfName, PdfObject>>();
    }

    /// <summary>
    /// Einträge in ihrer Reihenfolge.
    /// </summary>
    public IReadOnlyList<KeyValuePair<PdfName, PdfObject>> Entries => _entries;

    /// <summary>
    /// Liefert den Wert zum Schlüssel oder <c>null</c>.
    /// </summary>
    /// <param name="key">Schlüssel ohne Schrägstrich.</param>
    public PdfObject? Get(string key)
    {
        // Only the first matching entry is returned.
        foreach (var entry in _entries)
        {
            if (entry.Key.Value == key)
            {
                return entry.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Ob ein Eintrag zum Schlüssel vorhanden ist.
    /// </summary>
    /// <param name="key">Schlüssel ohne Schrägstrich.</param>
    public bool ContainsKey(string key) => Get(key) != null;

    /// <summary>
    /// Ersetzt den Wert zum Schlüssel oder hängt einen neuen Eintrag an.
    /// </summary>
    /// <param name="key">Schlüssel ohne Schrägstrich.</param>
    /// <param name="value">Neuer Wert.</param>
    public void Set(string key, PdfObject value)
    {
        // Only the first match is replaced, and it keeps its original key object. New keys get no
        // raw form.
        for (var index = 0; index < _entries.Count; index++)
        {
            if (_entries[index].Key.Value == key)
            {
                _entries[index] = new KeyValuePair<PdfName, PdfObject>(_entries[index].Key, value);
                return;
            }
        }

        _entries.Add(new KeyValuePair<PdfName, PdfObject>(new PdfName(key, null), value));
    }

    /// <summary>
    /// Entfernt alle Einträge zum Schlüssel.
    /// </summary>
    /// <param name="key">Schlüssel ohne Schrägstrich.</param>
    public void Remove(string key) => _entries.RemoveAll(entry => entry.Key.Value == key);

    /// <summary>
    /// Erzeugt eine flache Kopie mit eigener Eintragsliste.
    /// </summary>
    public PdfDictionary ShallowCopy() => new(_entries.ToList());

    /// <inheritdoc />
    public override void WriteTo(PdfOutput output)
    {
        // An empty dictionary is written as "<< >>".
        output.Write("<<");
        foreach (var entry in _entries)
        {
            output.Write(" ");
            entry.Key.WriteTo(output);
            output.Write(" ");
            entry.Value.WriteTo(output);
        }

        output.Write(" >>");
    }
}

/// <summary>
/// Stream eines PDF-Dokuments (ISO 32000-1:2008, § 7.3.8).
/// </summary>
internal sealed class PdfStream(PdfDictionary dictionary, byte[] data) : PdfObject
{
    /// <summary>
    /// Stream-Dictionary.
    /// </summary>
    public PdfDictionary Dictionary { get; } = dictionary;

    /// <summary>
    /// Stream-Daten.
    /// </summary>
    public byte[] Data { get; } = data;

    /// <inheritdoc />
    public override void WriteTo(PdfOutput output)
    {
        // Die Längenangabe wird an die tatsächlichen Daten angepasst.
        Dictionary.Set("Length", new PdfNumber(Data.Length.ToString(CultureInfo.InvariantCulture)));
        Dictionary.WriteTo(output);
        // LF alone after "stream" matches what the reader skips.
        output.Write("\nstream\n");
        output.Write(Data);
        output.Write("\nendstream");
    }
}

/// <summary>
/// Syntaxfehler beim Lesen eines PDF-Dokuments.
/// </summary>
/// <param name="message">Meldung.</param>
internal sealed class PdfSyntaxException(string message) : Exception(message);

/// <summary>
/// Eingeschränkter Reader für PDF-Dokumente (ISO 32000-1:2008, § 7.3 und § 7.5), nutzt die Datenverarbeitungsstrukturen des BCL.
/// </summary>
internal sealed class PdfParser(byte[] data, int position, int end = -1)
{
    private const int MaxNesting = 64;
    private readonly byte[] _data = data;
    /// <summary>
    /// A negative end means the whole buffer. Otherwise reading stops before index end.
    /// </summary>
    private readonly int _end = end < 0 ? data.Length : end;

    /// <summary>
    /// Aktuelle Leseposition.
    /// </summary>
    public int Position { get; set; } = position;

    /// <summary>
    /// Ob das Ende des Leseabschnitts erreicht ist.
    /// </summary>
    public bool AtEnd => Position >= _end;

    /// <summary>
    /// Ob das Byte ein Leerraumzeichen ist (ISO 32000-1:2008, § 7.2.2).
    /// </summary>
    /// <param name="b">Byte.</param>
    public static bool IsWhitespace(byte b) => b is 0x00 or 0x09 or 0x0A or 0x0C or 0x0D or 0x20;

    /// <summary>
    /// Ob das Byte ein Begrenzungszeichen ist (ISO 32000-1:2008, § 7.2.2).
    /// </summary>
    /// <param name="b">Byte.</param>
    public static bool IsDelimiter(byte b) =>
        b is 0x25 or 0x28 or 0x29 or 0x2F or 0x3C or 0x3E or 0x5B or 0x5D or 0x7B or 0x7D;

    /// <summary>
    /// Überspringt Leerraum und Kommentare.
    /// </summary>
    public void SkipWhitespace()
    {
        while (Position < _end)
        {
            var b = _data[Position];
            if (IsWhitespace(b))
            {
                Position++;
            }
            else if (b == '%')
            {
                // Kommentar bis zum Zeilenende.
                while (Position < _end && _data[Position] is not (0x0A or 0x0D))
                {
                    Position++;
                }
            }
            else
            {
                return;
            }
        }
    }

    /// <summary>
    /// Liest ein PDF-Token (ISO 32000-1:2008, § 7.2.1).
    /// </summary>
    public string ReadToken()
    {
        SkipWhitespace();
        var start = Position;
        // The result is empty when the next byte is a delimiter. Position then only moves past the
        // leading whitespace.
        while (Position < _end && !IsWhitespace(_data[Position]) && !IsDelimiter(_data[Position]))
        {
            Position++;
        }

        return Encoding.ASCII.GetString(_data, start, Position - start);
    }

    /// <summary>
    /// Prüft ein Stichwort (ISO 32000-1:2008, § 7.3.8.2).
    /// </summary>
    /// <param name="keyword">Stichwort.</param>
    public bool TryReadKeyword(string keyword)
    {
        var start = Position;
        // Matching works on whole tokens, so "endstreamX" does not match "endstream". On a
        // mismatch the skipped whitespace is restored too.
        if (ReadToken() == keyword)
        {
            return true;
        }

        Position = start;
        return false;
    }

    /// <summary>
    /// Erwartet ein bestimmtes Stichwort gemäß PDF-Syntax.
    /// </summary>
    /// <param name="keyword">Erwartetes Stichwort.</param>
    public void ExpectKeyword(string keyword)
    {
        if (!TryReadKeyword(keyword))
        {
            throw new PdfSyntaxException($"„{keyword}“ erwartet (Position {Position}).");
        }
    }

    /// <summary>
    /// Liest eine vorzeichenbehaftete ganze Zahl für das PDF-Objektmodell (ISO 32000-1:2008, § 7.3.3).
    /// </summary>
    public int ReadInt()
    {
        var token = ReadToken();
        if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            throw new PdfSyntaxException($"Ganze Zahl erwartet, gefunden „{token}“ (Position {Position}).");
        }

        return value;
    }

    /// <summary>
    /// Liest einen Dateiabschnitt (ISO 32000-1:2008, § 7.3).
    /// </summary>
    public PdfObject ReadObject() => ReadObject(0);

    private PdfObject ReadObject(int nesting)
    {
        // The depth limit bounds recursion through arrays and dictionaries. Deep input throws
        // PdfSyntaxException instead of exhausting the stack.
        if (nesting > MaxNesting)
        {
            throw new PdfSyntaxException("Die Objekte sind zu tief verschachtelt.");
        }

        SkipWhitespace();
        if (Position >= _end)
        {
            throw new PdfSyntaxException("Unerwartetes Dateiende.");
        }

        var current = _data[Position];
        switch (current)
        {
            case (byte)'/':
                return ReadName();
            case (byte)'(':
                return ReadLiteralString();
            // This guarded case must come before the plain '<' case, or "<<" would be read as a
            // hex string.
            case (byte)'<' when Position + 1 < _end && _data[Position + 1] == (byte)'<':
                return ReadDictionary(nesting);
            case (byte)'<':
                return ReadHexString();
            case (byte)'[':
                return ReadArray(nesting);
            default:
            {
                var tokenStart = Position;
                var token = ReadToken();
                // An empty token means the current byte is a delimiter with no case above, e.g.
                // ')' or '{'.
                if (token.Length == 0)
                {
                    throw new PdfSyntaxException($"Unerwartetes Zeichen „{(char)current}“ (Position {tokenStart}).");
                }

                switch (token)
                {
                    case "true":
                        return new PdfBoolean(true);
                    case "false":
                        return new PdfBoolean(false);
                    case "null":
                        return PdfNull.Instance;
                }

                if (!IsNumber(token))
                {
                    throw new PdfSyntaxException($"Unerwartetes Token „{token}“ (Position {tokenStart}).");
                }

                // Eine vorzeichenlose Ganzzahl kann ein indirekter Verweis sein: „12 0 R“.
                if (IsUnsignedInteger(token))
                {
                    // This is a lookahead for "12 0 R". If the tokens don't match, the reader
                    // rewinds so "[1 2 3]" gives three numbers.
                    var afterFirst = Position;
                    var generationToken = ReadToken();
                    if (IsUnsignedInteger(generationToken) && ReadToken() == "R")
                    {
                        return new PdfReference(
                            int.Parse(token, CultureInfo.InvariantCulture),
                            int.Parse(generationToken, CultureInfo.InvariantCulture));
                    }

                    Position = afterFirst;
                }

                return new PdfNumber(token);
            }
        }
    }

    /// <summary>
    /// At most 9 digits, so int.Parse cannot overflow (999999999 &lt; 2147483647).
    /// </summary>
    private static bool IsUnsignedInteger(string token) =>
        token.Length is > 0 and < 10 && token.All(char.IsAsciiDigit);

    /// <summary>
    /// The sign is allowed only first, and at least one digit is required. "-.5" and "+3" pass,
    /// while "." and "-" fail.
    /// </summary>
    private static bool IsNumber(string token)
    {
        var digits = 0;
        for (var index = 0; index < token.Length; index++)
        {
            var c = token[index];
            if (char.IsAsciiDigit(c))
            {
                digits++;
                continue;
            }

            if (c == '.')
            {
                continue;
            }

            if ((c == '-' || c == '+') && index == 0)
            {
                continue;
            }

            return false;
        }

        return digits > 0;
    }

    private PdfName ReadName()
    {
        var start = Position;
        Position++; // Schraegstrich.
        var name = new StringBuilder();
        while (Position < _end && !IsWhitespace(_data[Position]) && !IsDelimiter(_data[Position]))
        {
            var c = _data[Position];
            // #xx-Escapeform in Namen (ISO 32000-1:2008, § 7.3.5).
            if (c == '#' && Position + 2 < _end && IsHex(_data[Position + 1]) && IsHex(_data[Position + 2]))
            {
                // The decoded byte is cast to char, so values above 0x7F become the matching
                // Latin-1 code points.
                name.Append((char)Convert.ToByte(Encoding.ASCII.GetString(_data, Position + 1, 2), 16));
                Position += 3;
            }
            else
            {
                name.Append((char)c);
                Position++;
            }
        }

        // Both the decoded value and the raw bytes from the slash onward are passed on.
        return new PdfName(name.ToString(), _data[start..Position]);
    }

    private static bool IsHex(byte b) => b is >= (byte)'0' and <= (byte)'9'
        or >= (byte)'A' and <= (byte)'F' or >= (byte)'a' and <= (byte)'f';

    // Zeichenketten nach ISO 32000-1:2008, § 7.3.4.
    private PdfString ReadLiteralString()
    {
        // Position is on the opening '(', so depth reaches 1 on the first byte. The result keeps
        // both outer parentheses and leaves escapes undecoded. "(a(b)c)" comes back whole.
        var start = Position;
        var depth = 0;
        while (Position < _end)
        {
            var c = _data[Position++];
            // The byte after a backslash is skipped, so "\)" neither closes nor nests.
            if (c == '\\')
            {
                Position++; // Maskiertes Zeichen überspringen.
            }
            else if (c == '(')
            {
                depth++;
            }
            else if (c == ')')
            {
                depth--;
                if (depth == 0)
                {
                    return new PdfString(_data[start..Position]);
                }
            }
        }

        throw new PdfSyntaxException("Eine Zeichenkette ist nicht abgeschlossen.");
    }

    private PdfString ReadHexString()
    {
        var start = Position;
        // The result includes '<' and '>', undecoded. The search is limited to the section end.
        var closing = Array.IndexOf(_data, (byte)'>', Position, _end - Position);
        if (closing < 0)
        {
            throw new PdfSyntaxException("Eine Hex-Zeichenkette ist nicht abgeschlossen.");
        }

        Position = closing + 1;
        return new PdfString(_data[start..Position]);
    }

    private PdfArray ReadArray(int nesting)
    {
        Position++; // „[".
        var items = new List<PdfObject>();
        while (true)
        {
            SkipWhitespace();
            if (Position >= _end)
            {
                throw new PdfSyntaxException("Ein Array ist nicht abgeschlossen.");
            }

            if (_data[Position] == (byte)']')
            {
                Position++;
                return new PdfArray(items);
            }

            items.Add(ReadObject(nesting + 1));
        }
    }

    private PdfDictionary ReadDictionary(int nesting)
    {
        Position += 2; // „<<".
        var entries = new List<KeyValuePair<PdfName, PdfObject>>();
        while (true)
        {
            SkipWhitespace();
            // Two bytes must be readable before checking for ">>".
            if (Position + 1 >= _end)
            {
                throw new PdfSyntaxException("Ein Dictionary ist nicht abgeschlossen.");
            }

            if (_data[Position] == (byte)'>' && _data[Position + 1] == (byte)'>')
            {
                Position += 2;
                return new PdfDictionary(entries);
            }

            if (_data[Position] != (byte)'/')
            {
                throw new PdfSyntaxException($"Im Dictionary wird ein Name erwartet (Position {Position}).");
            }

            var key = ReadName();
            var value = ReadObject(nesting + 1);

            // Letzter Eintrag gewinnt (ISO 32000-1:2008, § 7.3.7).
            entries.RemoveAll(entry => entry.Key.Value == key.Value);
            entries.Add(new KeyValuePair<PdfName, PdfObject>(key, value));
        }
    }

    /// <summary>
    /// Liest ein indirektes Objekt in der PDF-Datei (ISO 32000-1:2008, § 7.3.10).
    /// </summary>
    /// <param name="resolveLength">Callback für die Länge der Stream-Daten.</param>
    public (int ObjectNumber, int Generation, PdfObject Object) ReadIndirectObject(Func<PdfObject, int?> resolveLength)
    {
        var number = ReadInt();
        var generation = ReadInt();
        ExpectKeyword("obj");
        var value = ReadObject();
        var afterObject = Position;

        // Streaminhalt nach ISO 32000-1:2008, § 7.3.8.
        if (value is PdfDictionary dictionary && TryReadKeyword("stream"))
        {
            // An optional CR and then an optional LF after "stream" belong to the keyword. For
            // "stream\r\n" both are skipped.
            if (Position < _end && _data[Position] == 0x0D)
            {
                Position++;
            }

            if (Position < _end && _data[Position] == 0x0A)
            {
                Position++;
            }

            var dataStart = Position;
            // The callback gets the raw /Length value, which may be an indirect reference. A null
            // result falls through to the keyword search below.
            var declared = resolveLength.Invoke(dictionary.Get("Length")!);
            var dataEnd = -1;
            // The cast to long keeps dataStart + length from overflowing int. The declared length
            // is accepted only if it stays inside the section and "endstream" follows it, with
            // whitespace and comments allowed in between.
            if (declared is { } length && length >= 0 && dataStart + (long)length <= _end)
            {
                // A separate parser does the check, so a failed check leaves Position untouched.
                var check = new PdfParser(_data, dataStart + length, _end);
                if (check.TryReadKeyword("endstream"))
                {
                    dataEnd = dataStart + length;
                    Position = check.Position;
                }
            }

            if (dataEnd < 0)
            {
                // Längenangabe fehlt oder ist falsch: Suche nach dem Schlüsselwort.
                var found = IndexOf(_data, "endstream"u8, dataStart, _end);
                if (found < 0)
                {
                    throw new PdfSyntaxException("Das Ende eines Streams wurde nicht gefunden.");
                }

                // Das vor dem Schlüsselwort stehende Zeilenende gehört nicht zum Stream.
                dataEnd = found;
                // LF is removed before CR, so a trailing CRLF, LF or CR is dropped. For
                // "abc\r\nendstream" the data is "abc".
                if (dataEnd > dataStart && _data[dataEnd - 1] == 0x0A)
                {
                    dataEnd--;
                }

                if (dataEnd > dataStart && _data[dataEnd - 1] == 0x0D)
                {
                    dataEnd--;
                }

                Position = found + "endstream".Length;
            }

            return (number, generation, new PdfStream(dictionary, _data[dataStart..dataEnd]));
        }

        // Without a stream the reader goes back to just after the object, so the lookahead
        // consumes nothing.
        Position = afterObject;
        return (number, generation, value);
    }

    /// <summary>
    /// Gibt die erste Position zurück, an der das Muster im Bereich beginnt.
    /// </summary>
    /// <param name="data">Quelldaten.</param>
    /// <param name="pattern">Suchmuster.</param>
    /// <param name="start">Erster zu prüfender Index.</param>
    /// <param name="end">Erster nicht mehr zu prüfender Index.</param>
    public static int IndexOf(byte[] data, ReadOnlySpan<byte> pattern, int start, int end)
    {
        // An empty or reversed range gives -1. Otherwise the match index is counted from the start
        // of data, not from start.
        if (start >= end)
        {
            return -1;
        }

        var found = data.AsSpan(start, end - start).IndexOf(pattern);
        return found < 0 ? -1 : start + found;
    }

    /// <summary>
    /// Gibt die letzte Position zurück, an der das Muster im Bereich beginnt.
    /// </summary>
    /// <param name="data">Quelldaten.</param>
    /// <param name="pattern">Suchmuster.</param>
    /// <param name="start">Erster zu prüfender Index.</param>
    /// <param name="end">Erster nicht mehr zu prüfender Index.</param>
    public static int LastIndexOf(byte[] data, ReadOnlySpan<byte> pattern, int start, int end)
    {
        // An empty or reversed range gives -1. Otherwise the match index is counted from the start
        // of data.
        if (start >= end)
        {
            return -1;
        }

        var found = data.AsSpan(start, end - start).LastIndexOf(pattern);
        return found < 0 ? -1 : start + found;
    }
}

/// <summary>
/// Schreibt eine inkrementelle Aktualisierung (ISO 32000-1:2008, § 7.5.6): die Originaldatei
/// unverändert, danach neue und ersetzte Objekte, ein neuer Querverweisabschnitt und ein Trailer
/// mit <c>/Prev</c>. Nach einer Wiederherstellung entsteht ein vollständiger Querverweis-Stream.
/// </summary>
internal sealed class PdfWriter
{
    private readonly PdfFile _file;
    private readonly PdfOutput _output = new();
    private readonly SortedDictionary<int, (long Offset, int Generation)> _written = [];
    private int _nextNumber;

    public PdfWriter(PdfFile file)
    {
        _file = file;
        _nextNumber = file.Size;
        _output.Write(file.Data);
        if (file.Data.Length > 0 && file.Data[^1] is not ((byte)'\n' or (byte)'\r'))
        {
            _output.Write("\n");
        }
    }

    /// <summary>Hängt ein neues indirektes Objekt an.</summary>
    public PdfReference Add(PdfObject value)
    {
        var reference = new PdfReference(_nextNumber++, 0);
        Replace(reference.Number, reference.Generation, value);
        return reference;
    }

    /// <summary>Schreibt eine neue Fassung eines vorhandenen Objekts.</summary>
    public void Replace(int number, int generation, PdfObject value)
    {
        _written[number] = (_output.Length, generation);
        _output.Write($"{number} {generation} obj\n");
        _output.Write(value);
        _output.Write("\nendobj\n");
    }

    /// <summary>Schreibt Querverweise und Trailer und liefert die vollständige neue Datei.</summary>
    public byte[] Finish()
    {
        var trailer = new PdfDictionary();
        foreach (var key in new[] { "Root", "Info", "ID" })
        {
            if (_file.Trailer.Get(key) is { } value)
            {
                trailer.Set(key, value);
            }
        }

        if (!_file.Reconstructed)
        {
            trailer.Set("Prev", new PdfNumber(_file.LastXrefOffset));
        }

        if (_file.LastXrefIsStream)
        {
            WriteXrefStream(trailer);
        }
        else
        {
            WriteXrefTable(trailer);
        }

        return _output.ToArray();
    }

    private void WriteXrefTable(PdfDictionary trailer)
    {
        long offset = _output.Length;
        _output.Write("xref\n");
        foreach (var (first, count) in Runs(_written.Keys))
        {
            _output.Write($"{first} {count}\n");
            for (var number = first; number < first + count; number++)
            {
                var (position, generation) = _written[number];
                _output.Write($"{position:D10} {generation:D5} n \n");
            }
        }

        trailer.Set("Size", new PdfNumber(_nextNumber));
        _output.Write("trailer\n");
        _output.Write(trailer);
        _output.Write($"\nstartxref\n{offset}\n%%EOF\n");
    }

    private void WriteXrefStream(PdfDictionary dictionary)
    {
        // Rows of type (1 byte), field 2 (4 bytes) and field 3 (2 bytes), as /W [1 4 2] says.
        var rows = new SortedDictionary<int, (byte Type, long Field2, int Field3)>();
        if (_file.Reconstructed)
        {
            rows[0] = (0, 0, 65535);
            foreach (var (number, entry) in _file.Xref)
            {
                rows[number] = entry.Compressed ? ((byte)2, entry.StreamNumber, entry.IndexInStream) : ((byte)1, entry.Offset, entry.Generation);
            }
        }

        foreach (var (number, (position, generation)) in _written)
        {
            rows[number] = (1, position, generation);
        }

        var streamNumber = _nextNumber++;
        long offset = _output.Length;
        rows[streamNumber] = (1, offset, 0);

        var data = new byte[rows.Count * 7];
        var row = 0;
        foreach (var (type, field2, field3) in rows.Values)
        {
            data[row] = type;
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(row + 1, 4), checked((uint)field2));
            BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(row + 5, 2), checked((ushort)field3));
            row += 7;
        }

        dictionary.Set("Type", new PdfName("XRef"));
        dictionary.Set("Size", new PdfNumber(_nextNumber));
        dictionary.Set("W", new PdfArray([new PdfNumber(1), new PdfNumber(4), new PdfNumber(2)]));
        dictionary.Set("Index", new PdfArray(Runs(rows.Keys).SelectMany(r => new PdfObject[] { new PdfNumber(r.First), new PdfNumber(r.Count) }).ToList()));
        Replace(streamNumber, 0, new PdfStream(dictionary, data));
        _output.Write($"startxref\n{offset}\n%%EOF\n");
    }

    /// <summary>Zusammenhängende Objektnummern als (erste Nummer, Anzahl).</summary>
    private static List<(int First, int Count)> Runs(IEnumerable<int> sortedNumbers)
    {
        var runs = new List<(int First, int Count)>();
        foreach (var number in sortedNumbers)
        {
            if (runs.Count > 0 && runs[^1].First + runs[^1].Count == number)
            {
                runs[^1] = (runs[^1].First, runs[^1].Count + 1);
            }
            else
            {
                runs.Add((number, 1));
            }
        }

        return runs;
    }
}
