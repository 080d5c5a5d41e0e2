/*
 * Lists sessions through native Windows calls and process names. Incoming sessions come from
 * WTSEnumerateSessions, filtered to active RDP sessions, with user, client name and IPv4 address
 * queried one by one; each native buffer is released with WTSFreeMemory. Outgoing sessions are the
 * running mstsc processes, with the target and an optional machine id parsed from each window
 * title. The quality enum and state record used by the monitor and the report are declared here
 * too.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZalbeTec.Network;

namespace ZalbeTec;

/// <summary>
/// Grey means nothing to measure or no metrics, Warming means too few samples, and OutgoingInfo
/// means an outgoing session measured elsewhere.
/// </summary>
public enum QualityLevel { Grey, Warming, Green, Amber, Red, OutgoingInfo }

/// <summary>
/// CurrentMetrics and AggregateMetrics are display text, empty when there is nothing to show.
/// </summary>
public sealed record RdpSessionQualityState(
    QualityLevel Level, string StatusLabel, string CurrentMetrics, string AggregateMetrics);

// Active incoming RDP sessions, through the WTS API.
internal static class RdpSessionEnumerator
{
    /// <summary>
    /// Passed as WTS_INFO_CLASS values, except WTSActive, which is compared with each session's
    /// connect state.
    /// </summary>
    private const int WTSActive = 0, WTSUserName = 5, WTSClientName = 10, WTSClientAddress = 14, WTSClientProtocolType = 16;
    /// <summary>
    /// WTSClientProtocolType returns a 16-bit value, and only sessions where it equals this
    /// constant are kept.
    /// </summary>
    private const short RdpProtocol = 2;
    /// <summary>
    /// Address family value for IPv4.
    /// </summary>
    private const int AfInet = 2;

    /// <summary>
    /// Must match the native layout, since Enumerate steps through the returned array by its
    /// marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr info, out int count);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    public static IReadOnlyList<RdpSessionInfo> Enumerate()
    {
        var result = new List<RdpSessionInfo>();
        try
        {
            // IntPtr.Zero targets the local server; a failed call gives an empty list.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr info, out int count)) return result;
            try
            {
                // The size depends on pointer width because WinStationName is a pointer.
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    var s = (WTS_SESSION_INFO)Marshal.PtrToStructure(info + i * size, typeof(WTS_SESSION_INFO));
                    // Skips sessions that are not active, and those whose protocol query fails
                    // (giving default 0) or reports another protocol.
                    if (s.State != WTSActive || Query(s.SessionId, WTSClientProtocolType, b => Marshal.ReadInt16(b)) != RdpProtocol)
                        continue;
                    result.Add(new RdpSessionInfo(
                        s.SessionId,
                        Query(s.SessionId, WTSUserName, b => Marshal.PtrToStringUni(b)) ?? "",
                        Query(s.SessionId, WTSClientName, b => Marshal.PtrToStringUni(b)) ?? "",
                        Query(s.SessionId, WTSClientAddress, ReadClientAddress) ?? ""));
                }
            }
            finally { WTSFreeMemory(info); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // No WTS on this system: no sessions.
        }
        // Only missing-library errors are swallowed above; other exceptions propagate to the
        // caller.
        return result;
    }

    /// <summary>
    /// Returns default(T) when the query fails, which is null for strings and 0 for the short
    /// protocol type. The buffer is freed right after read, so read must copy out everything it
    /// needs.
    /// </summary>
    private static T? Query<T>(int sessionId, int infoClass, Func<IntPtr, T> read)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out IntPtr buffer, out _)) return default;
        try { return read(buffer); }
        finally { WTSFreeMemory(buffer); }
    }

    // WTS_CLIENT_ADDRESS: int AddressFamily, then BYTE Address[20]; IPv4 sits at Address[2..5].
    private static string ReadClientAddress(IntPtr b) =>
        Marshal.ReadInt32(b) == AfInet
            ? string.Join(".", Enumerable.Range(6, 4).Select(i => Marshal.ReadByte(b, i)))
            : "";
}

// Outgoing RDP sessions: running mstsc.exe processes.
internal static class OutgoingSessionEnumerator
{
    /// <summary>
    /// One process lookup; each Process is disposed once its title and id have been read.
    /// </summary>
    public static IReadOnlyList<OutgoingRdpSessionInfo> Enumerate()
    {
        var result = new List<OutgoingRdpSessionInfo>();
        foreach (var p in Process.GetProcessesByName("mstsc"))
        {
            using (p)
            {
                string title = "";
                try { title = p.MainWindowTitle; } catch { /* exited meanwhile */ }
                // "<host> - Remote Desktop Connection", or "<file>.rdp - <host> - Remote Desktop Connection"
                // where the Connector names its .rdp files "FenleLio_<machine id>.rdp".
                string[] parts = title.Split([" - "], StringSplitOptions.None);
                // The second-to-last part is the target in both title forms: "host - Remote
                // Desktop Connection" gives "host", and the three-part form gives the middle part.
                // A title without " - ", such as an empty one, gives "(connecting)".
                string target = parts.Length >= 2 ? parts[parts.Length - 2] : "(connecting)";
                // Needs the three-part form and a first part starting with the fixed prefix. The
                // machine id is that file name without its extension and without the prefix.
                string? machineId = parts.Length >= 3 && parts[0].StartsWith("FenleLio_", StringComparison.OrdinalIgnoreCase)
                    ? Path.GetFileNameWithoutExtension(parts[0]).Substring("FenleLio_".Length)
                    : null;
                result.Add(new OutgoingRdpSessionInfo(p.Id, target, machineId));
            }
        }
        return result;
    }
}
