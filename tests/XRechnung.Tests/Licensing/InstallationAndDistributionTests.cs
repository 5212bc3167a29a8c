/*
 * Tests three licensing building blocks with in-memory fakes. ClockGuard compares a given time
 * with the stored last-seen time. InstallationIdFormat and InstallationIdProvider derive, check
 * and persist an installation ID. PublicKeyTrailer appends a key blob to a copy of an executable
 * and reads it back. The fakes expose what was stored and how often, so the tests can see each
 * component's writes.
 */
using System.Text;
using XRechnung.Licensing.ClockIntegrity;
using XRechnung.Licensing.Distribution;
using XRechnung.Licensing.InstallationIdentity;

namespace XRechnung.Tests.Licensing;

public sealed class InstallationAndDistributionTests
{
    private sealed class MemoryClockStore : IClockStateStore
    {
        public DateTimeOffset? Value;
        public DateTimeOffset? LoadLastSeen() => Value;
        public void SaveLastSeen(DateTimeOffset value) => Value = value;
    }

    private sealed class MemoryIdStore : IInstallationIdStore
    {
        public string? Value;
        /// <summary>
        /// Saves counts writes, which shows that a fallback ID is stored exactly once.
        /// </summary>
        public int Saves;
        public string? Load() => Value;
        public void Save(string installationId) { Value = installationId; Saves++; }
    }

    /// <summary>
    /// A null or blank identifier means that no machine identity is available.
    /// </summary>
    private sealed class FixedMachine(string? id) : IMachineIdentitySource
    {
        public string? TryGetMachineIdentifier() => id;
    }

    [Fact]
    public void Clock_guard_flags_only_a_setback_beyond_the_tolerance_and_never_lowers_the_stored_time()
    {
        var lastSeen = new DateTimeOffset(2026, 3, 3, 12, 0, 0, TimeSpan.Zero);
        var store = new MemoryClockStore { Value = lastSeen };
        var guard = new ClockGuard(store);

        // A setback of exactly 48 hours is tolerated and does not lower the stored time.
        Assert.False(guard.Check(lastSeen.AddHours(-48)).RollbackDetected);
        Assert.Equal(lastSeen, store.Value);
        // One minute beyond the tolerance is flagged, and the result reports the stored last-seen
        // time.
        var rollback = guard.Check(lastSeen.AddHours(-48).AddMinutes(-1));
        Assert.True(rollback.RollbackDetected);
        Assert.Equal(lastSeen, rollback.LastSeenUtc);
        // A later time moves the stored value forward.
        guard.Check(lastSeen.AddDays(1));
        Assert.Equal(lastSeen.AddDays(1), store.Value);
    }

    [Fact]
    public void Installation_id_normalizes_input_and_checks_format_and_check_digits()
    {
        // Six bytes become three groups of four hex digits after "XRPE-", followed by a check
        // group.
        var id = InstallationIdFormat.Create(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB });
        Assert.StartsWith("XRPE-0123-4567-89AB-", id);

        // Lower case, spaces instead of hyphens and surrounding blanks all normalize to the
        // canonical ID, with a null error.
        Assert.True(InstallationIdFormat.TryNormalize(" " + id.ToLowerInvariant().Replace("-", " ") + " ", out var normalized, out var none));
        Assert.Equal((id, (string?)null), (normalized, none));

        // Changing the last character breaks the check digits but keeps the format valid.
        var wrongCheck = id[..^1] + (id[^1] == '0' ? '1' : '0');
        Assert.False(InstallationIdFormat.TryNormalize(wrongCheck, out _, out var checkError));
        Assert.Contains("Prüfziffer", checkError);
        // Too few groups gives a format error, 'G' is not a hex digit, and a blank input fails.
        Assert.False(InstallationIdFormat.TryNormalize("XRPE-0123-4567", out _, out var formatError));
        Assert.Contains("Format", formatError);
        Assert.False(InstallationIdFormat.TryNormalize("XRPE-0123-4567-89AB-GGGG", out _, out var charError));
        Assert.Contains("ungültige Zeichen", charError);
        Assert.False(InstallationIdFormat.TryNormalize("  ", out _, out _));
    }

    [Fact]
    public void Machine_derived_id_ignores_case_and_whitespace_of_the_identifier()
    {
        // The identifier is trimmed and its case ignored, so "ABC-def" and "  abc-DEF " give the
        // same ID. A single changed character gives a different ID.
        var id = InstallationIdFormat.FromMachineIdentifier("ABC-def");

        Assert.Equal(id, InstallationIdFormat.FromMachineIdentifier("  abc-DEF "));
        Assert.NotEqual(id, InstallationIdFormat.FromMachineIdentifier("abc-deg"));
        Assert.True(InstallationIdFormat.TryNormalize(id, out _, out _));
    }

    [Fact]
    public void Provider_prefers_the_machine_identity_and_otherwise_keeps_a_stored_fallback()
    {
        var store = new MemoryIdStore();

        // A machine identity produces a MachineBound ID and writes nothing to the store.
        var machine = new InstallationIdProvider(new FixedMachine("guid-1"), store).GetInstallationId();
        Assert.Equal(new InstallationIdInfo(InstallationIdFormat.FromMachineIdentifier("guid-1"), InstallationIdSource.MachineBound), machine);
        Assert.Equal(0, store.Saves);

        // With a null or blank identity, the first provider generates an ID and saves it. The
        // second provider reuses it, so Saves stays at 1.
        var created = new InstallationIdProvider(new FixedMachine(null), store).GetInstallationId();
        var reused = new InstallationIdProvider(new FixedMachine(" "), store).GetInstallationId();
        Assert.Equal(InstallationIdSource.Stored, created.Source);
        Assert.Equal(created, reused);
        Assert.Equal(1, store.Saves);

        // An unparseable stored value is replaced and the new ID is written back.
        store.Value = "XRPE-kaputt";
        var replaced = new InstallationIdProvider(new FixedMachine(null), store).GetInstallationId();
        Assert.NotEqual(created.Id, replaced.Id);
        Assert.Equal(replaced.Id, store.Value);
    }

    [Fact]
    public void Trailer_is_written_read_back_and_replaced_and_absent_from_a_plain_file()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var template = Path.Combine(folder.FullName, "template.exe");
            var keyed = Path.Combine(folder.FullName, "keyed.exe");
            var rekeyed = Path.Combine(folder.FullName, "rekeyed.exe");
            var program = Encoding.ASCII.GetBytes(new string('P', 5000));
            File.WriteAllBytes(template, program);
            // The key bytes are arbitrary data of 91 bytes and a text, so the trailer code is
            // shown to store them without checking key structure.
            var first = Enumerable.Range(0, 91).Select(i => (byte)i).ToArray();
            var second = Encoding.ASCII.GetBytes("beliebige Bytes statt eines Schlüssels");

            // A file without a trailer reads as null.
            Assert.Null(PublicKeyTrailer.TryRead(template));

            PublicKeyTrailer.WriteKeyedCopy(template, keyed, first);
            var read = PublicKeyTrailer.TryRead(keyed);
            Assert.Equal(first, read!.SubjectPublicKeyInfo);
            // The key blob starts right after the original 5000 bytes and ends at the end of the
            // file.
            Assert.Equal((long)program.Length, read.StartOffset);
            Assert.Equal(new FileInfo(keyed).Length, read.EndOffset);

            // Keying an already keyed file replaces its trailer instead of stacking a second one.
            // The size equals the program plus one trailer, and the program bytes are unchanged.
            PublicKeyTrailer.WriteKeyedCopy(keyed, rekeyed, second);
            Assert.Equal(second, PublicKeyTrailer.TryRead(rekeyed)!.SubjectPublicKeyInfo);
            Assert.Equal(program.Length + PublicKeyTrailer.Create(second).Length, new FileInfo(rekeyed).Length);
            Assert.Equal(program, File.ReadAllBytes(rekeyed)[..program.Length]);
        }
        finally
        {
            folder.Delete(true);
        }
    }
}
