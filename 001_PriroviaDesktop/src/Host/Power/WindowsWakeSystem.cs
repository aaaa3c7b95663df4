using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Prirovia.Desktop.Host.Power;

/// <summary>
/// The real Windows network-interface facts behind wake.  Interface rows come
/// from <c>GetIfEntry2</c>, which reports wired NDIS media
/// (<c>IF_PHYSICAL_MEDIUM_NDIS_802_3</c> 14) separately from wireless LAN
/// (<c>IF_PHYSICAL_MEDIUM_WIRELESS_LAN</c> 9).
/// </summary>
public sealed class WindowsWakeSystem : IWakeSystem
{
    public static readonly WindowsWakeSystem Instance = new();

    public IReadOnlyList<WakeAdapter> Adapters()
    {
        // Off Windows there are no adapter facts at all, so the list is empty rather than guessed
        // from the portable API.
        if (!OperatingSystem.IsWindows()) return Array.Empty<WakeAdapter>();
        var result = new List<WakeAdapter>();
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (var nic in interfaces)
        {
            try
            {
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback
                    or NetworkInterfaceType.Tunnel) continue;
                var properties = nic.GetIPProperties();
                var v4Address = properties.UnicastAddresses.FirstOrDefault(address =>
                    address.Address.AddressFamily == AddressFamily.InterNetwork);
                int? resolved = null;
                try { resolved = properties.GetIPv4Properties()?.Index; }
                catch (NetworkInformationException) { /* no IPv4 stack */ }
                // GetIfEntry2 needs the IPv4 interface index; without one the row is treated as
                // unreadable, giving (false, 0) and leaving media unknown.
                var (ndis, media) = resolved is { } index ? Row(index) : (false, 0u);
                // When the medium is unknown, fall back to the runtime's
                // Ethernet interface types.
                // Wireless media is wireless regardless of type reporting.
                var wired = media == 14u
                    || (media == 0u
                        && nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                            or NetworkInterfaceType.GigabitEthernet);
                // A wireless medium or runtime type always wins, so the wired flag passed below is
                // cleared for any adapter that is also wireless.
                var wireless = media == 9u
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                // Adapters without an IPv4 address are still listed, with a null address and
                // prefix length 0.
                result.Add(new WakeAdapter(
                    WakeInfo.MacText(nic.GetPhysicalAddress().GetAddressBytes()),
                    wired && !wireless,
                    wireless,
                    ndis,
                    nic.OperationalStatus == OperationalStatus.Up,
                    v4Address?.Address.ToString(),
                    v4Address?.PrefixLength ?? 0,
                    nic.Description));
            }
            catch (NetworkInformationException) { /* one detached adapter */ }
        }
        return result;
    }

    /// <summary>
    /// The row is passed as a raw buffer, so these sizes and offsets must match the native
    /// MIB_IF_ROW2 layout exactly.
    /// </summary>
    private const int RowBytes = 1352;   // sizeof(MIB_IF_ROW2) in the SDK
    private const int IndexOffset = 8;   // InterfaceIndex
    private const int MediumOffset = 1140;  // PhysicalMediumType
    private const int FlagsOffset = 1152;    // InterfaceAndOperStatusFlags

    [DllImport("iphlpapi.dll")]
    private static extern int GetIfEntry2([In, Out] byte[] row);

    /// <summary>Whether the interface is hardware with a connector present,
    /// and its physical medium; (false, 0) when the row cannot be read.</summary>
    private static (bool connected, uint medium) Row(int index)
    {
        var row = new byte[RowBytes];
        // The input row carries only the interface index at offset 8; every other byte stays zero.
        BitConverter.TryWriteBytes(row.AsSpan(IndexOffset), (uint)index);
        // Any nonzero status from GetIfEntry2 is a failure, so the row contents are ignored.
        if (GetIfEntry2(row) is not 0) return (false, 0u);
        var flags = row[FlagsOffset];
        // Both bits must be set: 0x05 is HardwareInterface (0x01) and ConnectorPresent (0x04).
        return ((flags & 0x05) == 0x05,  // HardwareInterface | ConnectorPresent
            BitConverter.ToUInt32(row, MediumOffset));
    }

    [DllImport("powrprof.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool GetPwrCapabilities([Out] byte[] capabilities);

    /// <summary>Reads the system power capabilities; each fact is nullable
    /// and never falls back to a default guess.</summary>
    public WakePowerFacts PowerFacts()
    {
        if (!OperatingSystem.IsWindows())
            return new WakePowerFacts(null, null, null);
        // The buffer is read by fixed byte offsets into the native capabilities structure, so its
        // size and the indexes below depend on that layout.
        var capabilities = new byte[76];
        if (!GetPwrCapabilities(capabilities))
            return new WakePowerFacts(null, null, ReadFastStartup(null));
        // Any one of the three sleep-state flags counts as sleep support.
        var sleepStates = capabilities[3] != 0 || capabilities[4] != 0 || capabilities[5] != 0;
        var fast = capabilities[6] != 0 && capabilities[8] != 0;
        return new WakePowerFacts(sleepStates, capabilities[20] != 0, ReadFastStartup(fast));
    }

    /// <summary>HiberbootEnabled under SYSTEM\CurrentControlSet\Control\
    /// Session Manager\Power, a DWORD.  Zero means definitely off; any other
    /// value defers to the hibernate support passed in; absent or unreadable
    /// is unknown.  No default guess.</summary>
    private static bool? ReadFastStartup(bool? hibernate)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", false);
            // A missing key, a missing value or a non-DWORD value all give unknown.
            if (key?.GetValue("HiberbootEnabled") is not int value) return null;
            if (value == 0) return false;
            // A nonzero value yields the hibernate answer, so a null hibernate still gives
            // unknown.
            return hibernate;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or IOException or UnauthorizedAccessException)
        { return null; /* never a default guess */ }
    }

    /// <summary>The devices the Windows power manager has armed for wake, as
    /// reported by powercfg, trimmed lines.  Absent on any failure.  Never
    /// modifies power configuration; /devicequery wake_armed is read-only.</summary>
    public async Task<IReadOnlyList<string>?> WakeArmedDevices()
    {
        var systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
        // powercfg is located through SystemRoot instead of PATH, so without it there is nothing
        // to run.
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(systemRoot))
            return null;
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = Path.Combine(systemRoot, "System32", "powercfg.exe"),
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                ArgumentList = { "/devicequery", "wake_armed" },
            });
            if (process is null) return null;
            // Closing stdin right away keeps the child from waiting on input.
            process.StandardInput.Close();
            using var timeout = new CancellationTokenSource(3_000);
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var error = process.StandardError.ReadToEndAsync(timeout.Token);
            // Both streams are drained together with the exit wait, so a full stderr pipe cannot
            // stall the child; the one 3 s token covers all three.
            try { await Task.WhenAll(output, error, process.WaitForExitAsync(timeout.Token)); }
            catch
            {
                // Kill failures are ignored because the process may already have exited.
                try { process.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            // A failing exit code or more than 65536 characters of output is treated as no answer.
            return process.ExitCode != 0 || output.Result.Length > 65536 ? null
                : output.Result.Split('\n').Select(line => line.Trim())
                    .Where(line => line.Length > 0).ToList();
        }
        catch { return null; }
    }
}

/// <summary>Real UDP broadcast injection.  Send returns whether the whole
/// datagram was sent from the local address, never whether a remote machine
/// woke — wake remains absent rather than guessed.</summary>
public sealed class UdpWakeTransport : IWakeTransport
{
    public static readonly UdpWakeTransport Instance = new();

    public async Task<bool> Send(string localAddress, IPEndPoint destination, byte[] packet)
    {
        try
        {
            using var socket = new Socket(
                AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
            { EnableBroadcast = true };
            // Binding to the adapter's own address chooses which interface the broadcast leaves
            // from; port 0 lets the OS pick.
            socket.Bind(new IPEndPoint(IPAddress.Parse(localAddress), 0));
            // A short send counts as failure.
            return await socket.SendToAsync(packet, SocketFlags.None, destination)
                == packet.Length;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException
            or FormatException) { return false; }
    }

    /// <summary>
    /// Exposed so callers can replace the waits between rounds.
    /// </summary>
    public Task Delay(int milliseconds) => Task.Delay(milliseconds);
}
