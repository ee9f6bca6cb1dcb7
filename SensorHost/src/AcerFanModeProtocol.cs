/*
 * Packs and checks the mode word for Acer CPU and GPU fans. Decoded reads come from a raw value
 * whose low byte must be zero. Written packets carry a fan bitmap in the low byte and two-bit
 * modes higher up. AcerModeState holds one decoded CPU/GPU pair with the time each was sampled.
 */
using System;

internal sealed class AcerModeState
{
    public readonly byte? Cpu, Gpu;
    public readonly ulong CpuRaw, GpuRaw;
    public readonly DateTime CpuAt, GpuAt;
    public AcerModeState(ulong cpuRaw, DateTime cpuAt, ulong gpuRaw, DateTime gpuAt)
    {
        CpuRaw = cpuRaw; GpuRaw = gpuRaw; CpuAt = cpuAt; GpuAt = gpuAt;
        Cpu = AcerModeProtocol.Decode(AcerModeProtocol.EC_CPU_FAN, cpuRaw);
        Gpu = AcerModeProtocol.Decode(AcerModeProtocol.EC_GPU_FAN, gpuRaw);
    }
    public byte? Mode(byte domain)
    {
        if (domain == AcerModeProtocol.EC_CPU_FAN) return Cpu;
        if (domain == AcerModeProtocol.EC_GPU_FAN) return Gpu;
        throw new ArgumentOutOfRangeException("domain");
    }
    /// <summary>
    /// Sets bit 1 for the CPU and bit 8 for the GPU when that fan decodes to normal or turbo, so
    /// two unknown fans give 0.
    /// </summary>
    public byte EligibleMask { get { return (byte)((Cpu == AcerModeProtocol.EC_MODE_NORMAL || Cpu == AcerModeProtocol.EC_MODE_TURBO ? AcerModeProtocol.EC_CPU_FAN : (byte)0) | (Gpu == AcerModeProtocol.EC_MODE_NORMAL || Gpu == AcerModeProtocol.EC_MODE_TURBO ? AcerModeProtocol.EC_GPU_FAN : (byte)0)); } }
    public DateTime OldestObservation(byte mask)
    {
        AcerModeProtocol.Mask(mask);
        // A selected fan without a decoded mode throws rather than returning a meaningless time;
        // with both fans selected the earlier time wins.
        if ((mask & AcerModeProtocol.EC_CPU_FAN) != 0 && Cpu == null || (mask & AcerModeProtocol.EC_GPU_FAN) != 0 && Gpu == null) throw new InvalidOperationException("Fan state unavailable.");
        switch (mask) { case AcerModeProtocol.EC_GPU_FAN: return GpuAt; case AcerModeProtocol.EC_CPU_FAN: return CpuAt; default: return CpuAt < GpuAt ? CpuAt : GpuAt; }
    }
}
internal static class AcerModeProtocol
{
    public const string Kind = "ACER_GAMING_FAN_MODE_PAIR_V1";
    public const byte EC_CPU_FAN = 1, EC_GPU_FAN = 8;
    public const byte EC_MODE_NORMAL = 1, EC_MODE_TURBO = 2;
    public const int EC_CPU_MODE_SHIFT = 16, EC_GPU_MODE_SHIFT = 22;
    /// <summary>
    /// Accepts only 1, 8 or 9; zero or any other bit throws.
    /// </summary>
    public static void Mask(byte mask) { if (mask == 0 || (mask & ~(EC_CPU_FAN | EC_GPU_FAN)) != 0) throw new InvalidOperationException("Only the identified Acer CPU/GPU fan bitmap is allowed."); }
    public static void Domain(byte domain) { if (domain != EC_CPU_FAN && domain != EC_GPU_FAN) throw new InvalidOperationException("Only a single identified Acer fan can be queried."); }
    public static byte? Decode(byte domain, ulong raw)
    {
        Domain(domain);
        // A nonzero low byte yields null. Example: CPU raw 0x200 gives (0x200>>8)&3 = 2, turbo;
        // GPU raw 0x4000 gives (0x4000>>14)&3 = 1, normal.
        if ((raw & 0xffUL) != 0UL) return null;
        byte value = (byte)((raw >> (domain == EC_CPU_FAN ? 8 : 14)) & 3UL);
        return value == 0 ? (byte?)null : value;
    }
    public static ulong Encode(byte mask, byte? cpu, byte? gpu)
    {
        Mask(mask);
        // Each selected fan needs normal or turbo; an unselected fan's argument is ignored.
        if (((mask & EC_CPU_FAN) != 0 && cpu != EC_MODE_NORMAL && cpu != EC_MODE_TURBO) || ((mask & EC_GPU_FAN) != 0 && gpu != EC_MODE_NORMAL && gpu != EC_MODE_TURBO)) throw new InvalidOperationException("Mode-only control cannot replace an unknown/custom fan target.");
        // Example: mask 9, CPU 2, GPU 1 gives 9 | 0x20000 | 0x400000 = 0x420009.
        return mask | (((mask & EC_CPU_FAN) == 0) ? 0UL : ((ulong)cpu.Value << EC_CPU_MODE_SHIFT)) | (((mask & EC_GPU_FAN) == 0) ? 0UL : ((ulong)gpu.Value << EC_GPU_MODE_SHIFT));
    }
    public static void ValidatePacket(ulong packet)
    {
        byte mask = (byte)(packet & 0xffUL); Mask(mask);
        // Any extra set bit, or mode bits for an unselected fan, makes this differ from the
        // packet; a selected mode of 0 or 3 makes Encode throw.
        ulong expected = Encode(mask, (byte)((packet >> EC_CPU_MODE_SHIFT) & 3UL), (byte)((packet >> EC_GPU_MODE_SHIFT) & 3UL));
        if (packet != expected) throw new InvalidOperationException("Acer fan packet contains unselected domains or unknown fields.");
    }
}
