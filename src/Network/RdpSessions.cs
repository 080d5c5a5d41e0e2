/*
 * Data types for the session picker: incoming sessions found through WTS, outgoing client
 * processes, and a row type that wraps one of them together with its direction.
 */
namespace ZalbeTec.Network;

public enum RdpSessionDirection { Incoming, Outgoing }

// An active incoming RDP session on this host (from WTS).
public sealed record RdpSessionInfo(int SessionId, string UserName, string ClientName, string ClientAddress)
{
    /// <summary>
    /// A session without a user name shows "(unknown)". One without a client name shows its address
    /// instead, and with neither it shows "(unknown client)".
    /// </summary>
    public string DisplayLabel =>
        $"{(UserName.Length > 0 ? UserName : "(unknown)")} from " +
        $"{(ClientName.Length > 0 ? ClientName : ClientAddress.Length > 0 ? ClientAddress : "(unknown client)")} (session {SessionId})";
}

// An outgoing mstsc.exe connection from this machine.
public sealed record OutgoingRdpSessionInfo(int ProcessId, string Target, string? FenleLioMachineId)
{
    public string DisplayLabel => $"Outgoing: {Target}";
}

// One row of the session picker.
public sealed class PickerSession(
    RdpSessionDirection direction, string label, string note,
    RdpSessionInfo? incoming, OutgoingRdpSessionInfo? outgoing)
{
    public RdpSessionDirection Direction { get; } = direction;
    public string Note { get; } = note;
    public RdpSessionInfo? Incoming { get; } = incoming;
    public OutgoingRdpSessionInfo? Outgoing { get; } = outgoing;

    /// <summary>
    /// Builds "in:" plus the session id or "out:" plus the process id, e.g. "in:3". If the matching
    /// inner record is null, only the prefix remains.
    /// </summary>
    public string Key => Direction == RdpSessionDirection.Incoming
        ? "in:" + Incoming?.SessionId
        : "out:" + Outgoing?.ProcessId;

    /// <summary>
    /// List controls display the label passed to the constructor.
    /// </summary>
    public override string ToString() => label;
}
