/*
 * Pins the codecs the sensor host uses for firmware fan modes, a BIOS max-fan call, CPU thermal
 * registers and the shared-memory fast frame. Each test feeds fixed raw values and asserts the
 * encoded or decoded result. Failures are checked by exception type. The only shared resource is a
 * scratch folder from Kit for the mapped frame file.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// Firmware and MSR codecs.
public class ProtocolTests {
    [Theory]
    [InlineData(1, 0x200UL, 2)]
    [InlineData(8, 0x4000UL, 1)]
    // A set status byte or an empty mode field decodes as unknown.
    [InlineData(1, 0x201UL, 0)]
    [InlineData(8, 0x200UL, 0)]
    public void AcerReadingsDecodePerDomain(int domain, ulong raw, int mode) {
        // A zero in the mode column stands for an expected null, so it is mapped before the
        // comparison with Decode's nullable byte.
        Assert.Equal(mode == 0 ? (byte?)null : (byte)mode, AcerModeProtocol.Decode((byte)domain, raw));
    }

    [Fact]
    public void AcerPacketsCarryMaskAndModes() {
        // The expected packets are pinned as whole 64-bit words, so any change in how Encode
        // places its three arguments breaks these rows.
        Assert.Equal(0x420009UL, AcerModeProtocol.Encode(9, 2, 1));
        Assert.Equal(0x20001UL, AcerModeProtocol.Encode(1, 2, null));
        // ValidatePacket returns quietly on a packet Encode produced and throws on one that
        // differs only in its lowest hex digit, as the next line shows.
        AcerModeProtocol.ValidatePacket(0x420009UL);
        Assert.Throws<InvalidOperationException>(() => AcerModeProtocol.ValidatePacket(0x420001UL));
        // Encode refuses an unsupported second argument and an unsupported pairing of first and
        // third argument, throwing instead of building a packet.
        Assert.Throws<InvalidOperationException>(() => AcerModeProtocol.Encode(1, 3, null));
        Assert.Throws<InvalidOperationException>(() => AcerModeProtocol.Encode(2, 2, 2));
        // The discovery-side codec writes the same packets.
        Assert.Equal(AcerModeProtocol.Encode(9, 2, 2), AcerFanModeProtocol.Turbo());
        // Decoding a read word and turning it into a mode-only restore must give the same packet
        // as Encode with 1 as its second argument, which ties the two codecs together.
        Assert.Equal(AcerModeProtocol.Encode(9, 1, 2), AcerFanModeProtocol.EncodeModeOnlyRestore(AcerFanModeProtocol.Decode(0x8100UL)));
        // Words that Decode cannot place throw instead of yielding a default mode, so no restore
        // is built from them.
        Assert.Throws<InvalidOperationException>(() => AcerFanModeProtocol.Decode(0x4101UL));
        Assert.Throws<InvalidOperationException>(() => AcerFanModeProtocol.Decode(0x0100UL));
    }

    [Fact]
    public void HpMaxFanRequestsAndReplies() {
        // The request fields are compared as one array, so a mismatch reports every field at once.
        var read = HpMaxFanProtocol.Read(); var on = HpMaxFanProtocol.Write(true);
        Assert.Equal(new object[] { 131080u, 38u, 4, "hpqBIOSInt4", "SECU" }, new object[] { read.Command, read.CommandType, read.OutputBytes, read.Method, Encoding.ASCII.GetString(read.Signature) });
        Assert.Equal(new object[] { 39u, 0, "hpqBIOSInt0" }, new object[] { on.CommandType, on.OutputBytes, on.Method });
        Assert.Equal(new byte[4], read.Payload);
        Assert.Equal(new byte[] { 1, 0, 0, 0 }, on.Payload);
        Assert.Equal(new byte[4], HpMaxFanProtocol.Write(false).Payload);
        // Only a uint zero counts as a successful return code; a 4-byte reply starting with 1
        // means on, and all zeros means off.
        Assert.True(HpMaxFanProtocol.Decode(0u, new byte[] { 1, 0, 0, 0 }));
        Assert.False(HpMaxFanProtocol.Decode(0, new byte[4]));
    }

    [Theory]
    [InlineData(1u, new byte[] { 1, 0, 0, 0 })]
    [InlineData(0L, new byte[] { 1, 0, 0, 0 })]
    [InlineData(null, new byte[] { 1, 0, 0, 0 })]
    [InlineData(0u, new byte[] { 2, 0, 0, 0 })]
    [InlineData(0u, new byte[] { 1, 0, 0 })]
    public void HpRejectsFailedOrUnqualifiedReplies(object code, byte[] data) {
        // Each row breaks one condition: a nonzero code, a zero boxed as the wrong type, a null
        // code, a first byte other than 0 or 1, or a reply shorter than four bytes.
        Assert.Throws<InvalidOperationException>(() => HpMaxFanProtocol.Decode(code, data));
    }

    [Theory]
    [InlineData(0x00640000u, 0x801E0000u, 100, 70)]
    [InlineData(0x00640000u, 0x001E0000u, 100, null)]
    [InlineData(0x00300000u, 0x801E0000u, null, null)]
    public void IntelThermalIsTjMaxMinusDistance(uint target, uint status, int? tjmax, int? temperature) {
        var d = IntelThermal.Decode(target, status, true, true, "CPU Core #1", false, 1);
        // Worked example: the target word gives a tjmax of 100 and the status word a distance of
        // 30, so the first row reads 100 - 30 = 70; the out-of-range target row drops both values.
        Assert.Equal(tjmax, (int?)d["tjmax_c"]);
        // The second row keeps the distance but clears the status word's top bit, so a core
        // reading yields no temperature.
        Assert.Equal(temperature, (int?)d["temperature_c"]);
        // status_raw is the status word as 0x plus eight uppercase hex digits in every row.
        Assert.Equal("0x" + status.ToString("X8"), d["status_raw"]);
    }

    [Fact]
    public void IntelThermalFlagsFollowScope() {
        // The same raw words are decoded with core scope and with package scope to show which
        // flags each scope reports.
        var core = IntelThermal.Decode(0x00640000, 0x8000003F, true, true, "CPU Core #1", false, 1);
        var package = IntelThermal.Decode(0x00640000, 0x8000003F, true, true, "CPU Package", true, 1);
        Assert.Equal(true, core["at_limit"]);
        Assert.Equal(true, core["critical_temperature_latched"]);
        Assert.Equal(true, package["thermal_event_latched"]);
        // The key exists for the package but holds null.
        Assert.Null(package["external_prochot_active"]);
        // Unlike the core case, a package reading decodes even without the status top bit.
        Assert.Equal(70, IntelThermal.Decode(0x00640000, 0x001E0000, true, true, "CPU Package", true, 1)["temperature_c"]);
        // With the status read flag false, activity and temperature come back null rather than
        // being decoded from the zero word.
        var unread = IntelThermal.Decode(0x00640000, 0, true, false, "CPU Core #1", false, 1);
        Assert.Null(unread["thermal_active"]);
        Assert.Null(unread["temperature_c"]);
    }

    [Theory]
    [InlineData(6, 0x3C, 0x00640000u, true, 100)]
    [InlineData(6, 0x01, 0x00640000u, true, null)]
    [InlineData(15, 0x3C, 0x00640000u, true, null)]
    [InlineData(6, 0x3C, 0x00300000u, true, null)]
    [InlineData(6, 0x3C, 0x00640000u, false, null)]
    public void JunctionLimitNeedsAListedIntelModelAndSaneValue(int family, int model, uint raw, bool read, int? limit) {
        var d = (System.Collections.Generic.Dictionary<string, object>)IntelJunctionReference.Decode("cpu", family, model, raw, read, 1);
        // A limit appears only for family 6 with a listed model, a sane raw value and a successful
        // read.
        Assert.Equal(limit, (int?)d["limit_c"]);
        // target_read_success follows whether a limit was produced, not merely whether the read
        // happened.
        Assert.Equal(limit.HasValue, d["target_read_success"]);
        // target_raw keeps a word that was read even when it was rejected, and is null only when
        // the read failed.
        Assert.Equal(read ? "0x" + raw.ToString("X8") : null, d["target_raw"]);
    }

    [Fact]
    public void FastFrameIsSequencedAndHashed() {
        string path = Path.Combine(Kit.Folder(), "frame");
        // The file is created at exactly Capacity bytes so the view covers the whole frame.
        using (var map = MemoryMappedFile.CreateFromFile(path, FileMode.Create, null, FastThermalChannel.Capacity))
        using (var view = map.CreateViewAccessor(0, FastThermalChannel.Capacity)) {
            long sequence = 0; var payload = Encoding.UTF8.GetBytes("{\"cpu\":70}");
            // WriteFrame advances the caller's sequence by reference; two writes leave it at 4, so
            // each write adds two.
            FastThermalChannel.WriteFrame(view, payload, ref sequence);
            FastThermalChannel.WriteFrame(view, payload, ref sequence);
            Assert.Equal(4, sequence);
            // Header as read back: the sequence at offset 16, the payload length at offset 8 and
            // the value 1 at offset 4.
            Assert.Equal(new long[] { 4, payload.Length, 1 }, new long[] { view.ReadInt64(16), view.ReadInt32(8), view.ReadInt32(4) });
            // The body starts at offset 64, and the payload's 32-byte SHA-256 digest sits at
            // offset 32.
            var body = new byte[payload.Length]; view.ReadArray(64, body, 0, body.Length);
            var hash = new byte[32]; view.ReadArray(32, hash, 0, 32);
            Assert.Equal(payload, body);
            using (var sha = SHA256.Create()) Assert.Equal(sha.ComputeHash(payload), hash);
            // An empty payload is refused with InvalidDataException instead of being written as a
            // zero-length frame.
            Assert.Throws<InvalidDataException>(() => FastThermalChannel.WriteFrame(view, new byte[0], ref sequence));
        }
    }
}
