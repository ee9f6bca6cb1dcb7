/*
 * Sorts failures from read-only WMI discovery into two groups. Transient ones are wrapped in
 * FanProviderNotReady so a caller can wait and retry, and all others are rethrown untouched.
 * DelayMilliseconds supplies the wait schedule.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

internal sealed class FanProviderNotReady : Exception {
    internal FanProviderNotReady(Exception cause)
        : base("Aguardando uma resposta da interface local de ventoinhas.", cause) {}
}

internal static class FanProviderReadiness {
    public static bool TemporaryStatus(ManagementStatus status) {
        return status == ManagementStatus.NotAvailable ||
            status == ManagementStatus.TransportFailure ||
            status == ManagementStatus.Timedout;
    }

    public static bool TemporaryComCode(int code) {
        // HRESULT for RPC server not available.
        return code == unchecked((int)0x800706BA);
    }

    /// <summary>
    /// Wraps only a ManagementException with status NotAvailable, TransportFailure or Timedout, or
    /// the one COM code below; any other exception keeps its original stack through the bare throw.
    /// </summary>
    public static T Discover<T>(Func<T> readOnlyDiscovery) {
        if (readOnlyDiscovery == null) throw new ArgumentNullException("readOnlyDiscovery");
        try {
            return readOnlyDiscovery();
        } catch (ManagementException error) {
            if (!TemporaryStatus(error.ErrorCode)) throw;
            throw new FanProviderNotReady(error);
        } catch (COMException error) {
            if (!TemporaryComCode(error.ErrorCode)) throw;
            throw new FanProviderNotReady(error);
        }
    }

    /// <summary>
    /// Backs off by failure count: 1, 2 and 3 failures wait 2, 5 and 15 seconds, and every later
    /// one waits 60; a count below 1 throws.
    /// </summary>
    public static int DelayMilliseconds(int failedAttempts) {
        if (failedAttempts < 1) throw new ArgumentOutOfRangeException("failedAttempts");
        switch (failedAttempts) {
            case 1: return 2000;
            case 2: return 5000;
            case 3: return 15000;
            default: return 60000;
        }
    }
}
