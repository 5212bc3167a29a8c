using System.Globalization;
using System.Text;

namespace XRechnung.Core.Pdf;

/// <summary>Eine Seite des Dokuments mit aufgelösten geerbten Attributen.</summary>
internal sealed class PdfPage
{
    public PdfPage(int objectNumber, int generation, PdfDictionary dictionary, PdfDictionary resources,
        double[] mediaBox, int rotate)
    {
        ObjectNumber = objectNumber;
        Generation = generation;
        Dictionary = dictionary;
        Resources = resources;
        MediaBox = mediaBox;
        Rotate = rotate;
    }

    public int ObjectNumber { get; }

    public int Generation { get; }

    /// <summary>Das Seitenobjekt selbst (nicht geerbte Attribute).</summary>
    public PdfDictionary Dictionary { get; }

    /// <summary>Die geerbten Ressourcen; nur lesen.</summary>
    public PdfDictionary Resources { get; }

    /// <summary>Die wirksame Seitengröße (CropBox, falls vorhanden).</summary>
    public double[] MediaBox { get; }

    /// <summary>Der Drehwinkel in Grad (0, 90, 180 oder 270).</summary>
    public int Rotate { get; }

    /// <summary>Die Seitenbreite in PDF-Einheiten.</summary>
    public double Width => Math.Abs(MediaBox[2] - MediaBox[0]);

    /// <summary>Die Seitenhöhe in PDF-Einheiten.</summary>
    public double Height => Math.Abs(MediaBox[3] - MediaBox[1]);
}

/// <summary>Eine eingelesene Eintragung der Querverweistabelle.</summary>
internal readonly record struct XrefEntry(
    bool Compressed,
    long Offset,
    int Generation,
    int StreamNumber,
    int IndexInStream);

/// <summary>
/// Eine PDF-Datei: Querverweistabelle (mit <c>Prev</c>-Kette), indirekte Objekte, Objektströme
/// und Dekodierung der Streams. Ist die Querverweistabelle nicht auswertbar oder liefert sie keinen
/// Dokumentkatalog, wird die Datei ohne die Querverweistabelle wiederhergestellt, indem sie
/// sequenziell nach <c>N G obj</c> abgesucht wird.
/// </summary>
internal sealed class PdfFile
{
    /// <summary>
    /// Reference chains longer than this resolve to null.
    /// </summary>
    private const int MaxResolveDepth = 32;

    private readonly Dictionary<int, XrefEntry> _xref = [];
    /// <summary>
    /// Free entries of the section being read; they are moved into _xref only after the whole
    /// section, including /XRefStm, has been read.
    /// </summary>
    private readonly List<int> _freed = [];
    /// <summary>
    /// A null value means missing, broken or still being read.
    /// </summary>
    private readonly Dictionary<int, PdfObject?> _cache = [];
    /// <summary>
    /// Decoded object streams with their header, per stream object number, so each is inflated
    /// once.
    /// </summary>
    private readonly Dictionary<int, (byte[] Data, int First, int[] Numbers, int[] Offsets)> _objectStreams = [];

    private PdfFile(byte[] data)
    {
        Data = data;
    }

    /// <summary>Die Rohdaten der Datei; nur lesen.</summary>
    public byte[] Data { get; }

    /// <summary>Die Position der zuletzt geschriebenen Querverweistabelle; -1 nach einer Wiederherstellung.</summary>
    public long LastXrefOffset { get; private set; }

    /// <summary>True, wenn der letzte Abschnitt (nach dem Inkrement) ein Querverweis-Stream ist.</summary>
    public bool LastXrefIsStream { get; private set; }

    /// <summary>True, wenn die Querverweistabelle defekt war und die Datei abgesucht wurde.</summary>
    public bool Reconstructed { get; private set; }

    /// <summary>Der Wert des <c>Size</c>-Eintrags des Trailers.</summary>
    public int Size { get; private set; }

    /// <summary>Der Trailer (der erste, also der zuletzt geschriebene Abschnitt).</summary>
    public PdfDictionary Trailer { get; private set; } = new PdfDictionary(null);

    /// <summary>Die eingelesene Querverweistabelle; für Tests.</summary>
    public IReadOnlyDictionary<int, XrefEntry> Xref => _xref;

    /// <summary>Öffnet die Datei und liest die Querverweistabelle.</summary>
    public static PdfFile Open(byte[] data)
    {
        // Order: read the chain, rebuild on parse errors or a trailer without a Root reference,
        // then refuse encrypted files. If no catalog is found, the rebuild's exception leaves
        // Open.
        var file = new PdfFile(data);
        try
        {
            file.ReadXrefChain();
        }
        catch (Exception exception) when (
            exception is PdfSyntaxException or InvalidDataException or IndexOutOfRangeException
                or ArgumentOutOfRangeException or OverflowException or FormatException)
        {
            file.Reconstruct();
        }

        if (file.Trailer.Get("Root") is not PdfReference)
        {
            file.Reconstruct();
        }

        if (file.Trailer.ContainsKey("Encrypt"))
        {
            throw new PdfUnsupportedException("Die PDF-Datei ist verschlüsselt bzw. kennwortgeschützt.");
        }

        // /Size liegt mindestens eins über der höchsten bekannten Objektnummer.
        var highest = file._xref.Count == 0 ? 0 : file._xref.Keys.Max();
        var size = file.Trailer.Get("Size") is PdfNumber declaredSize && declaredSize.TryGetInt(out var value)
            ? value
            : 0;
        // Example: /Size 5 but object 9 known gives Size 10.
        file.Size = Math.Max(size, highest + 1);
        return file;
    }

    private void ReadXrefChain()
    {
        // Rückwärts nach „startxref“ suchen; am Ende der Datei steht es.
        var index = PdfParser.LastIndexOf(Data, "startxref"u8, Math.Max(0, Data.Length - 4096), Data.Length);
        if (index < 0)
        {
            throw new PdfSyntaxException("„startxref“ wurde nicht gefunden.");
        }

        var parser = new PdfParser(Data, index + "startxref".Length, -1);
        // A malformed or huge number throws FormatException or OverflowException, which Open turns
        // into a rebuild.
        long offset = long.Parse(parser.ReadToken(), CultureInfo.InvariantCulture);

        LastXrefOffset = offset;
        var first = true;
        var seen = new HashSet<long>();
        // seen stops /Prev cycles. An offset outside the file ends the chain without an error.
        while (offset >= 0 && offset < Data.Length && seen.Add(offset))
        {
            var trailer = ReadXrefSection((int)offset, out var isStream);
            // The first section read is the newest, so its trailer and format describe the file.
            if (first)
            {
                Trailer = trailer;
                LastXrefIsStream = isStream;
                first = false;
            }

            // Beim Hybrid-Format haben die Einträge der Tabelle Vorrang; der Zusatzverweis
            // (/XRefStm) ergänzt sie anschließend.
            if (!isStream && trailer.Get("XRefStm") is PdfNumber stream && stream.TryGetInt(out var streamOffset)
                && seen.Add(streamOffset))
            {
                ReadXrefSection(streamOffset, out _);
            }

            // Freie Einträge gelten erst nach dem Zusatzverweis, der sie im Hybrid-Format belegt;
            // als Eintrag ohne Position halten sie ältere Abschnitte davon ab, das Objekt zurückzuholen.
            foreach (var number in _freed)
            {
                // An entry with offset -1 reads as missing in GetObject. TryAdd keeps an in-use
                // entry from a newer section.
                _xref.TryAdd(number, new XrefEntry(false, -1, 0, 0, 0));
            }

            _freed.Clear();

            offset = trailer.Get("Prev") is PdfNumber prev && prev.TryGetInt(out var prevOffset)
                ? prevOffset
                : -1;
        }

        // Still first means no section was read, e.g. startxref pointed outside the file.
        if (first)
        {
            throw new PdfSyntaxException("Keine Querverweistabelle gefunden.");
        }
    }

    private PdfDictionary ReadXrefSection(int offset, out bool isStream)
    {
        var parser = new PdfParser(Data, offset, -1);
        isStream = false;
        // A section starting with "xref" is a classic table. Anything else must be an indirect
        // XRef stream at the same offset.
        if (parser.TryReadKeyword("xref"))
        {
            return ReadXrefTable(parser);
        }

        isStream = true;
        parser.Position = offset;
        // Only a direct /Length is accepted here, because no cross-reference exists yet to resolve
        // an indirect one.
        var stream = parser.ReadIndirectObject(length => length is PdfNumber n && n.TryGetInt(out var l) ? l : null).Item3 as PdfStream;
        if (stream is null || stream.Dictionary.Get("Type") is not PdfName { Value: "XRef" })
        {
            throw new PdfSyntaxException("An der Querverweisposition steht keine Querverweistabelle.");
        }

        ReadXrefStream(stream);
        return stream.Dictionary;
    }

    private PdfDictionary ReadXrefTable(PdfParser parser)
    {
        while (true)
        {
            parser.SkipWhitespace();
            if (parser.TryReadKeyword("trailer"))
            {
                return parser.ReadObject() as PdfDictionary ?? throw new PdfSyntaxException("Der Trailer ist kein Dictionary.");
            }

            // Subsection header: first object number and entry count.
            var first = parser.ReadInt();
            var count = parser.ReadInt();
            for (var i = 0; i < count; i++)
            {
                var position = long.Parse(parser.ReadToken(), CultureInfo.InvariantCulture);
                var generation = parser.ReadInt();
                var type = parser.ReadToken();

                var number = first + i;
                // Object 0 is skipped. Numbers already known come from newer sections and are
                // never overwritten.
                if (type == "n" && number > 0 && !_xref.ContainsKey(number))
                {
                    _xref[number] = new XrefEntry(false, position, generation, 0, 0);
                }
                else if (type == "f" && number > 0)
                {
                    _freed.Add(number);
                }
                else if (type != "n" && type != "f")
                {
                    // Any other type aborts the chain and leads to a rebuild.
                    throw new PdfSyntaxException("Ungültiger Eintrag in der Querverweistabelle.");
                }
            }
        }
    }

    private void ReadXrefStream(PdfStream stream)
    {
        var data = Decode(stream);
        if (stream.Dictionary.Get("W") is not PdfArray { Items.Count: 3 } widths)
        {
            throw new PdfSyntaxException("Querverweis-Stream ohne gültiges /W.");
        }

        // Each field is at most 8 bytes so it fits in a long. Example: /W [1 2 1] gives 4-byte
        // rows.
        var width = widths.Items.Select(i => i is PdfNumber n && n.TryGetInt(out var w) && w is >= 0 and <= 8 ? w : throw new PdfSyntaxException("Ungültiges /W.")).ToArray();
        var rowWidth = width.Sum();
        var size = stream.Dictionary.Get("Size") is PdfNumber sizeNumber && sizeNumber.TryGetInt(out var s) ? s : 0;
        var index = stream.Dictionary.Get("Index") is PdfArray array
            ? array.Items.Select(i => i is PdfNumber n && n.TryGetInt(out var v) ? v : throw new PdfSyntaxException("Ungültiges /Index.")).ToList()
            : [0, size];
        var position = 0;
        for (var entry = 0; entry + 1 < index.Count; entry += 2)
        {
            for (var number = 0; number < index[entry + 1]; number++)
            {
                // A short stream ends reading; entries read so far stay.
                if (position + rowWidth > data.Length)
                {
                    return;
                }

                // A type width of 0 means every row is type 1.
                var type = width[0] == 0 ? 1L : ReadField(data, position, width[0]);
                var field2 = ReadField(data, position + width[0], width[1]);
                var field3 = ReadField(data, position + width[0] + width[1], width[2]);
                position += rowWidth;
                var objectNumber = index[entry] + number;
                if (objectNumber <= 0 || _xref.ContainsKey(objectNumber))
                {
                    continue;
                }

                // Type 1 holds offset and generation; type 2 holds object stream number and index.
                // Other types are ignored.
                if (type == 1)
                {
                    _xref[objectNumber] = new XrefEntry(false, field2, (int)field3, 0, 0);
                }
                else if (type == 2)
                {
                    _xref[objectNumber] = new XrefEntry(true, 0, 0, (int)field2, (int)field3);
                }
                else if (type == 0)
                {
                    _freed.Add(objectNumber);
                }
            }
        }
    }

    private static long ReadField(byte[] data, int offset, int width)
    {
        long value = 0;
        for (var i = 0; i < width; i++)
        {
            // Fields are big-endian: bytes 01 02 give 258.
            value = (value << 8) | data[offset + i];
        }

        return value;
    }

    /// <summary>
    /// Sucht die Datei sequenziell nach <c>N G obj</c> ab und baut die Querverweistabelle neu auf.
    /// Spätere Definitionen derselben Objektnummer setzen sich dabei stets durch.
    /// </summary>
    private void Reconstruct()
    {
        // All state from the failed chain is discarded before searching.
        Reconstructed = true;
        _xref.Clear();
        _cache.Clear();
        _objectStreams.Clear();
        PdfDictionary? trailer = null;

        // Vor „obj“ müssen Generation und Objektnummer stehen, davor ein Trennzeichen oder der
        // Dateianfang. „endobj“ enthält zwar „obj“, davor stehen aber keine Ziffern.
        var position = 0;
        while ((position = PdfParser.IndexOf(Data, "obj"u8, position, Data.Length)) >= 0)
        {
            var after = position + 3;
            // "obj" must be followed by whitespace, a delimiter or the end of the file, so longer
            // words are skipped.
            if (after < Data.Length && !PdfParser.IsWhitespace(Data[after]) && !PdfParser.IsDelimiter(Data[after]))
            {
                position = after;
                continue;
            }

            var i = position - 1;
            // Reads backwards: whitespace, generation digits, whitespace, number digits, then a
            // separator or the file start. Example: "12 0 obj" gives object 12, generation 0,
            // offset at the "1".
            if (SkipBackWhitespace(ref i) && ReadBackDigits(ref i, out var generation) && SkipBackWhitespace(ref i)
                && ReadBackDigits(ref i, out var number)
                && (i < 0 || PdfParser.IsWhitespace(Data[i]) || PdfParser.IsDelimiter(Data[i]))
                && number > 0)
            {
                _xref[number] = new XrefEntry(false, i + 1, generation, 0, 0);
            }

            position = after;
        }

        // Alle Streams mit /Type /ObjStm bzw. /Type /XRef auswerten.
        foreach (var entry in _xref.ToList())
        {
            if (!TryReadDirect(entry.Value, out var value))
            {
                continue;
            }

            if (value is PdfStream objectStream)
            {
                var type = (objectStream.Dictionary.Get("Type") as PdfName)?.Value;
                if (type == "ObjStm")
                {
                    // Die Querverweise aus Objektströmen sind die am wenigsten zuverlässige Quelle und
                    // dürfen die durch die Suche gefundenen Objektdefinitionen nicht verdecken.
                    try
                    {
                        foreach (var (number, index) in ObjectStreamMembers(entry.Key, objectStream))
                        {
                            _xref.TryAdd(number, new XrefEntry(true, 0, 0, entry.Key, index));
                        }
                    }
                    catch (Exception exception) when (exception is PdfSyntaxException or InvalidDataException)
                    {
                        // Defekter Objektstrom wird wie ein defektes Objekt behandelt.
                    }
                    continue;
                } if (type == "XRef" && objectStream.Dictionary.Get("Root") is PdfReference)
                {
                    // An XRef stream with a Root reference serves as trailer. A readable classic
                    // trailer found below replaces it.
                    trailer = objectStream.Dictionary;
                }
            }
        }

        // Zusätzlich den letzten Trailer, falls er noch lesbar ist.
        var trailerIndex = PdfParser.LastIndexOf(Data, "trailer"u8, 0, Data.Length);
        // Only the last "trailer" keyword is tried, and only with a Root reference.
        if (trailerIndex >= 0)
        {
            try
            {
                var parser = new PdfParser(Data, trailerIndex + "trailer".Length, -1);
                if (parser.ReadObject() is PdfDictionary dictionary && dictionary.Get("Root") is PdfReference)
                {
                    trailer = dictionary;
                }
            }
            catch (PdfSyntaxException)
            {
            }
        }

        // Kein Trailer: den Katalog selbst suchen.
        if (trailer is null)
        {
            // The lowest-numbered catalog is taken.
            foreach (var number in _xref.Keys.OrderBy(n => n))
            {
                if (GetObject(number) is PdfDictionary dictionary
                    && dictionary.Get("Type") is PdfName { Value: "Catalog" })
                {
                    trailer = new PdfDictionary(null);
                    trailer.Set("Root", new PdfReference(number, _xref[number].Generation));
                    break;
                }
            }
        }

        Trailer = trailer ?? throw new PdfSyntaxException("Der Dokumentkatalog der PDF-Datei wurde nicht gefunden.");
        // -1 marks that no usable cross-reference position exists.
        LastXrefOffset = -1;
        LastXrefIsStream = true;
    }

    private bool SkipBackWhitespace(ref int i)
    {
        var before = i;
        while (i >= 0 && PdfParser.IsWhitespace(Data[i]))
        {
            i--;
        }

        // True only if at least one whitespace byte was skipped and a byte still precedes it.
        return i < before && i >= 0;
    }

    private bool ReadBackDigits(ref int i, out int value)
    {
        var end = i;
        // At most 10 digits are read. int.TryParse then rejects values above int.MaxValue, such as
        // 9999999999.
        while (i >= 0 && char.IsAsciiDigit((char)Data[i]) && end - i < 10)
        {
            i--;
        }

        value = 0;
        return i != end && int.TryParse(Encoding.ASCII.GetString(Data, i + 1, end - i), out value);
    }

    /// <summary>Liest ein indirektes Objekt; <c>null</c>, wenn es fehlt oder defekt ist.</summary>
    public PdfObject? GetObject(int number)
    {
        if (_cache.TryGetValue(number, out var cached))
        {
            return cached;
        }

        // A /Length that points back to its own object thus resolves to null instead of recursing.
        _cache[number] = null; // markiert das Objekt als in Bearbeitung (gegen Zyklen)
        PdfObject? value = null;
        if (_xref.TryGetValue(number, out var entry))
        {
            try
            {
                // Only syntax and data errors are caught; unsupported filters in an object stream
                // reach the caller.
                value = entry.Compressed ? ReadFromObjectStream(entry) : TryReadDirect(entry, out var direct) ? direct : null;
            }
            catch (Exception exception) when (exception is PdfSyntaxException or InvalidDataException)
            {
                value = null;
            }
        }

        _cache[number] = value;
        return value;
    }

    private bool TryReadDirect(XrefEntry entry, out PdfObject? value)
    {
        value = null;
        // Free entries (offset -1) and offsets past the end are treated as missing.
        if (entry.Offset < 0 || entry.Offset >= Data.Length)
        {
            return false;
        }

        try
        {
            // The cast cannot overflow, because the offset was checked against Data.Length.
            var parser = new PdfParser(Data, (int)entry.Offset, -1);
            (_, _, value) = parser.ReadIndirectObject(ResolveLength);
            return true;
        }
        catch (PdfSyntaxException)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike while reading the cross-reference, an indirect /Length is resolved here.
    /// </summary>
    private int? ResolveLength(PdfObject length)
    {
        return Resolve(length) is PdfNumber number && number.TryGetInt(out var value) ? value : null;
    }

    private PdfObject? ReadFromObjectStream(XrefEntry entry)
    {
        if (!_objectStreams.TryGetValue(entry.StreamNumber, out var objectStream))
        {
            if (GetObject(entry.StreamNumber) is not PdfStream stream)
            {
                return null;
            }

            var data = Decode(stream);
            var count = stream.Dictionary.Get("N") is PdfNumber n && n.TryGetInt(out var c) ? c : 0;
            var first = stream.Dictionary.Get("First") is PdfNumber f && f.TryGetInt(out var fo) ? fo : 0;
            var headerLength = Math.Min(first, data.Length);
            // Bounding /N by the header size keeps a huge /N from allocating arrays far larger
            // than the data.
            if (count < 0 || count > headerLength)
            {
                throw new PdfSyntaxException("Ungültiges /N im Objektstrom.");
            }

            var header = new PdfParser(data, 0, headerLength);
            var numbers = new int[count];
            var offsets = new int[count];
            for (var i = 0; i < count; i++)
            {
                numbers[i] = header.ReadInt();
                offsets[i] = header.ReadInt();
            }

            objectStream = (data, first, numbers, offsets);
            _objectStreams[entry.StreamNumber] = objectStream;
        }

        var index = entry.IndexInStream;
        if (index < 0 || index >= objectStream.Numbers.Length)
        {
            return null;
        }

        // Member offsets are relative to /First.
        var parser = new PdfParser(objectStream.Data, objectStream.First + objectStream.Offsets[index], -1);
        return parser.ReadObject();
    }

    /// <summary>
    /// Used only by the rebuild. It reads the object numbers and skips the offsets. The index is
    /// the pair's position in the header.
    /// </summary>
    private IEnumerable<(int Number, int Index)> ObjectStreamMembers(int streamNumber, PdfStream stream)
    {
        var data = Decode(stream);
        var count = stream.Dictionary.Get("N") is PdfNumber n && n.TryGetInt(out var c) ? c : 0;
        var first = stream.Dictionary.Get("First") is PdfNumber f && f.TryGetInt(out var fo) ? fo : 0;
        var header = new PdfParser(data, 0, Math.Min(first, data.Length));
        var members = new List<(int Number, int Index)>();
        for (var i = 0; i < count; i++)
        {
            var number = header.ReadInt();
            header.ReadInt();
            members.Add((number, i));
        }

        return members;
    }

    /// <summary>Löst indirekte Referenzen auf.</summary>
    public PdfObject? Resolve(PdfObject? value)
    {
        var depth = 0;
        while (value is PdfReference reference && depth++ < MaxResolveDepth)
        {
            value = GetObject(reference.Number);
        }

        // A reference left after the depth limit gives null, like a missing object.
        return value is PdfReference ? null : value;
    }

    /// <summary>Löst eine Referenz als Dictionary oder Stream-Wörterbuch auf.</summary>
    public PdfDictionary? ResolveDictionary(PdfObject? value)
    {
        return Resolve(value) switch
        {
            PdfDictionary dictionary => dictionary,
            PdfStream stream => stream.Dictionary,
            _ => null,
        };
    }

    /// <summary>Dekodiert einen Stream über alle Filter hinweg.</summary>
    public byte[] Decode(PdfStream stream)
    {
        var filterValue = Resolve(stream.Dictionary.Get("Filter"));
        List<string> filters = filterValue switch
        {
            null => [],
            PdfName name => [name.Value],
            PdfArray array => array.Items.Select(i => (Resolve(i) as PdfName)?.Value ?? string.Empty).ToList(),
            _ => throw new PdfUnsupportedException("Unbekannter Filter."),
        };

        var data = stream.Data;
        if (filters.Count == 0)
        {
            return data;
        }

        // Unterstützt wird nur ein einzelner FlateDecode-Filter.
        if (filters.Count != 1 || filters[0] is not ("FlateDecode" or "Fl"))
        {
            throw new PdfUnsupportedException($"Der Filter „{string.Join(", ", filters)}“ wird nicht unterstützt.");
        }

        var decoded = Inflate(data);
        var parameterValue = Resolve(stream.Dictionary.Get("DecodeParms"));
        // /DecodeParms may be an array parallel to the filters; with one filter, its first entry
        // applies.
        var parameters = parameterValue as PdfDictionary ?? (parameterValue is PdfArray { Items.Count: > 0 } parameterArray ? Resolve(parameterArray.Items[0]) as PdfDictionary : null);
        var predictor = parameters?.Get("Predictor") is PdfNumber p && p.TryGetInt(out var pr) ? pr : 1;
        if (predictor <= 1)
        {
            return decoded;
        }

        // Predictors 2 to 9 are refused; 10 and above use PNG rows with a tag byte each.
        if (predictor < 10)
        {
            throw new PdfUnsupportedException("Der TIFF-Prädiktor wird nicht unterstützt.");
        }

        var columns = parameters?.Get("Columns") is PdfNumber co && co.TryGetInt(out var cols) ? cols : 1;
        var colors = parameters?.Get("Colors") is PdfNumber cl && cl.TryGetInt(out var clr) ? clr : 1;
        var bits = parameters?.Get("BitsPerComponent") is PdfNumber b && b.TryGetInt(out var bt) ? bt : 8;
        // Example: Columns 5, Colors 1, 8 bits give 5-byte rows and 1 byte per pixel.
        return PngUnpredict(decoded, Math.Max(1, (colors * bits * columns + 7) / 8), Math.Max(1, (colors * bits + 7) / 8));
    }

    private static byte[] Inflate(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var output = new MemoryStream();
        try
        {
            using var zlib = new System.IO.Compression.ZLibStream(input, System.IO.Compression.CompressionMode.Decompress);
            zlib.CopyTo(output);
        }
        catch (InvalidDataException) when (output.Length > 0)
        {
            // Häufig endet der Stream mit fehlerhaftem Füllmaterial nach kompletten Deflate-Blöcken.
        }

        return output.ToArray();
    }

    private static byte[] PngUnpredict(byte[] data, int rowLength, int bytesPerPixel)
    {
        var output = new List<byte>(data.Length);
        var previous = new byte[rowLength];
        var row = new byte[rowLength];
        // Each row is 1 tag byte plus rowLength bytes; an incomplete last row is dropped.
        for (var start = 0; start + 1 + rowLength <= data.Length; start += rowLength + 1)
        {
            var tag = data[start];
            for (var i = 0; i < rowLength; i++)
            {
                var raw = data[start + 1 + i];
                var left = i < bytesPerPixel ? 0 : row[i - bytesPerPixel];
                var up = previous[i];
                var upLeft = i < bytesPerPixel ? 0 : previous[i - bytesPerPixel];
                // The byte cast wraps modulo 256, as the PNG filters require.
                row[i] = (byte)(tag switch
                {
                    0 => raw,
                    1 => raw + left,
                    2 => raw + up,
                    3 => raw + (left + up) / 2,
                    4 => raw + Paeth(left, up, upLeft),
                    _ => throw new PdfSyntaxException("Ungültiger PNG-Prädiktor."),
                });
            }

            output.AddRange(row);
            (previous, row) = (row, previous);
        }

        return [.. output];
    }

    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        // Ties go to a, then b, then c.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>Alle Seiten in Dokumentreihenfolge mit geerbten Attributen.</summary>
    public IReadOnlyList<PdfPage> GetPages()
    {
        if (ResolveDictionary(Trailer.Get("Root")) is not { } catalog)
        {
            throw new PdfSyntaxException("Der Dokumentkatalog fehlt.");
        }

        // The page tree root must be an indirect reference, which CollectPages needs for cycle
        // detection.
        if (catalog.Get("Pages") is not PdfReference root)
        {
            throw new PdfSyntaxException("Der Seitenbaum fehlt.");
        }

        var pages = new List<PdfPage>();
        var visited = new HashSet<int>();
        CollectPages(root, null, null, null, null, pages, visited, 0);
        if (pages.Count == 0)
        {
            throw new PdfSyntaxException("Die PDF-Datei enthält keine Seiten.");
        }

        return pages;
    }

    private void CollectPages(
        PdfReference reference,
        PdfObject? resources,
        PdfObject? mediaBox,
        PdfObject? cropBox,
        PdfObject? rotate,
        List<PdfPage> pages,
        HashSet<int> visited,
        int depth)
    {
        // A node reached twice, even through a shared kid, counts as an error, as does depth over
        // 64.
        if (depth > 64 || !visited.Add(reference.Number))
        {
            throw new PdfSyntaxException("Der Seitenbaum ist fehlerhaft (Zyklus oder zu tief).");
        }

        if (Resolve(reference) is not PdfDictionary node)
        {
            throw new PdfSyntaxException($"Seitenobjekt {reference.Number} fehlt.");
        }

        // A node's own value overrides the inherited one; values stay unresolved until a leaf uses
        // them.
        resources = node.Get("Resources") ?? resources;
        mediaBox = node.Get("MediaBox") ?? mediaBox;
        cropBox = node.Get("CropBox") ?? cropBox;
        rotate = node.Get("Rotate") ?? rotate;

        // A node with /Kids is treated as an inner node even without /Type /Pages.
        if (node.Get("Type") is PdfName { Value: "Pages" } || node.ContainsKey("Kids"))
        {
            if (Resolve(node.Get("Kids")) is not PdfArray kids)
            {
                throw new PdfSyntaxException("Ein Seitenknoten hat keine /Kids.");
            }

            foreach (var kid in kids.Items)
            {
                if (kid is not PdfReference kidReference)
                {
                    throw new PdfSyntaxException("Ein Seitenknoten ist kein indirektes Objekt.");
                }

                CollectPages(kidReference, resources, mediaBox, cropBox, rotate, pages, visited, depth + 1);
            }

            return;
        }

        var resolvedResources = ResolveDictionary(resources)?.ShallowCopy() ?? new PdfDictionary(null);
        // This fallback box applies when no valid MediaBox is inherited.
        var media = ReadBox(mediaBox) ?? [0, 0, 612, 792];
        var crop = ReadBox(cropBox);
        var box = media;
        if (crop is not null)
        {
            var intersection = new[]
            {
                Math.Max(media[0], crop[0]), Math.Max(media[1], crop[1]),
                Math.Min(media[2], crop[2]), Math.Min(media[3], crop[3]),
            };
            // The CropBox is used only if its overlap with the MediaBox exceeds 1 unit both ways.
            // Example: media [0 0 612 792] and crop [700 0 800 100] keep the MediaBox.
            if (intersection[2] - intersection[0] > 1 && intersection[3] - intersection[1] > 1)
            {
                box = intersection;
            }
        }

        // Normalised into 0…359: -90 gives 270 and 450 gives 90.
        var rotation = (Resolve(rotate) is PdfNumber number && number.TryGetInt(out var r) ? (r % 360 + 360) % 360 : 0);
        // The generation from the cross-reference is preferred over the one in the reference.
        var generation = _xref.TryGetValue(reference.Number, out var entry) ? entry.Generation : reference.Generation;
        pages.Add(new PdfPage(reference.Number, generation, node, resolvedResources, box, rotation));
    }

    private double[]? ReadBox(PdfObject? value)
    {
        // Boxes without four numbers count as absent, so the inherited or default box applies.
        if (Resolve(value) is not PdfArray { Items.Count: 4 } array)
        {
            return null;
        }

        var box = new double[4];
        for (var i = 0; i < 4; i++)
        {
            if (Resolve(array.Items[i]) is not PdfNumber number)
            {
                return null;
            }

            box[i] = number.Value;
        }

        // Corners are ordered lower-left first: [612 792 0 0] becomes [0 0 612 792].
        return [Math.Min(box[0], box[2]), Math.Min(box[1], box[3]), Math.Max(box[0], box[2]), Math.Max(box[1], box[3])];
    }
}
