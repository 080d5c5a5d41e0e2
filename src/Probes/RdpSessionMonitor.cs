/*
 * Tracks the quality of one incoming RDP session on a timer. Each poll lists the incoming
 * sessions, chooses which one to watch, reads its RemoteFX Network counters into a sample, and
 * evaluates all samples of that session into a state. The picker choice, sample history and any
 * running capture are shared between the timer thread and the public methods under one lock.
 * Events are raised on the timer thread after that lock is released. Classify and Evaluate are
 * static, so the HTML report reuses them.
 */
using System.Diagnostics;
using ZalbeTec.Network;

namespace ZalbeTec.Probes;

// One reading of the RemoteFX Network counters of the tracked session.
public sealed record QualitySample(DateTime Time, double RttMs, double BandwidthKbps, double LossPercent);

// Polls every 2 s: re-enumerates the incoming sessions and reads the tracked
// session's RemoteFX Network counters; turns the samples into a quality state.
public sealed class RdpSessionMonitor : IDisposable
{
    /// <summary>
    /// Timer period, and so the spacing between samples.
    /// </summary>
    public const int PollIntervalMs = 2000;
    /// <summary>
    /// Evaluate reports Warming until the tracked session has this many samples.
    /// </summary>
    public const int WarmupSamples  = 3;

    // A reading at or past a Red limit is poor, past an Amber limit degraded.
    public const double AmberRttMs = 150, RedRttMs = 300;
    public const double AmberLossPercent = 1, RedLossPercent = 5;
    /// <summary>
    /// Bandwidth limits run the other way: below 512 Kbps is poor, below 2000 is degraded.
    /// </summary>
    public const double AmberBandwidthKbps = 2000, RedBandwidthKbps = 512;

    private const string CounterCategory = "RemoteFX Network";

    /// <summary>
    /// Guards _samples, _picked, _trackedSessionId and _capture, which Poll on the timer thread and
    /// the public methods both change.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<QualitySample> _samples = [];
    private System.Threading.Timer? _timer;
    private PickerSession? _picked;
    /// <summary>
    /// The session whose samples are in _samples; when it changes, the history is cleared.
    /// </summary>
    private int? _trackedSessionId;
    /// <summary>
    /// Non-null only while a capture runs; it receives every sample that _samples receives.
    /// </summary>
    private List<QualitySample>? _capture;
    private DateTime _captureStart;

    public event EventHandler<RdpSessionQualityState>? StateChanged;
    public event EventHandler<IReadOnlyList<RdpSessionInfo>>? AvailableSessionsChanged;
    public event EventHandler<IReadOnlyList<QualitySample>>? CaptureCompleted;

    public bool IsRunning => _timer != null;
    public IReadOnlyList<RdpSessionInfo> AvailableSessions { get; private set; } = [];
    public bool IsCapturing => _capture != null;
    public int CaptureTargetSeconds { get; private set; }
    /// <summary>
    /// Whole seconds since StartCapture, or 0 when no capture is running.
    /// </summary>
    public int CaptureElapsedSeconds => IsCapturing ? (int)(DateTime.Now - _captureStart).TotalSeconds : 0;

    /// <summary>
    /// ??= keeps a second Start from creating another timer, and a due time of 0 runs the first
    /// poll at once.
    /// </summary>
    public void Start() => _timer ??= new System.Threading.Timer(_ => Poll(), null, 0, PollIntervalMs);

    public void Stop()
    {
        // Disposing the timer stops new polls, but a poll already running can finish. Poll checks
        // _timer afterwards and then raises no events.
        _timer?.Dispose();
        _timer = null;
        lock (_gate)
        {
            _samples.Clear();
            _trackedSessionId = null;
            // A running capture is dropped without raising CaptureCompleted.
            _capture = null;
        }
    }

    public void SwitchToSession(PickerSession session)
    {
        lock (_gate)
        {
            // The new pick takes effect on the next poll, and clearing the history restarts the
            // warm-up.
            _picked = session;
            _samples.Clear();
            _trackedSessionId = null;
        }
    }

    public void StartCapture(int seconds)
    {
        lock (_gate)
        {
            // Starting again replaces any running capture along with its samples.
            _capture = [];
            _captureStart = DateTime.Now;
            CaptureTargetSeconds = seconds;
        }
    }

    public void Dispose() => Stop();

    private void Poll()
    {
        var sessions = RdpSessionEnumerator.Enumerate();
        // Record equality compares every field, so a changed user or client name also counts as a
        // change. This runs outside the lock, and AvailableSessions is written from the timer
        // thread.
        if (!sessions.SequenceEqual(AvailableSessions))
        {
            AvailableSessions = sessions;
            AvailableSessionsChanged?.Invoke(this, sessions);
        }

        RdpSessionQualityState state;
        List<QualitySample>? completed = null;
        lock (_gate)
        {
            // Outgoing sessions have no local counters, so no sample is read and the picker note
            // is shown instead.
            if (_picked?.Direction == RdpSessionDirection.Outgoing)
            {
                state = new RdpSessionQualityState(QualityLevel.OutgoingInfo,
                    "Outgoing session — metrics live on the destination host", _picked.Note, "");
            }
            else
            {
                // Prefers the picked incoming session. With no pick, or once that session has
                // ended, it falls back to the first active session, and to null when there are
                // none.
                var target = sessions.FirstOrDefault(s => s.SessionId == _picked?.Incoming?.SessionId)
                             ?? sessions.FirstOrDefault();
                // Any switch, including a fallback, clears the history, so averages never mix
                // sessions.
                if (target?.SessionId != _trackedSessionId)
                {
                    _samples.Clear();
                    _trackedSessionId = target?.SessionId;
                }
                // A failed read leaves the history unchanged, and the state then says metrics are
                // unavailable instead of evaluating.
                var sample = target == null ? null : ReadSample(target.SessionId);
                if (sample != null)
                {
                    _samples.Add(sample);
                    _capture?.Add(sample);
                }
                state = target == null ? Evaluate([])
                      : sample == null ? new RdpSessionQualityState(QualityLevel.Grey,
                            "Metrics unavailable for " + target.DisplayLabel, "", "")
                      : Evaluate(_samples);
            }
            // Checked on every poll, so a capture ends on the first poll at or after the target,
            // even when it holds no samples, as with an outgoing pick. The finished list is handed
            // out only after the lock is released.
            if (_capture != null && CaptureElapsedSeconds >= CaptureTargetSeconds)
            {
                completed = _capture;
                _capture = null;
            }
        }

        // Returns when Stop ran during this poll, so no state is raised after Stop.
        if (_timer == null) return;   // stopped while polling
        StateChanged?.Invoke(this, state);
        if (completed != null) CaptureCompleted?.Invoke(this, completed);
    }

    private static QualitySample? ReadSample(int sessionId)
    {
        try
        {
            // Instance names end in the session id. The space before the id keeps session 2 from
            // matching an instance that ends in 12.
            string? instance = new PerformanceCounterCategory(CounterCategory).GetInstanceNames()
                .FirstOrDefault(n => n.EndsWith(" " + sessionId, StringComparison.Ordinal));
            if (instance == null) return null;

            float Read(string counter)
            {
                // A new counter is created and disposed for each read, and the last argument opens
                // it read-only.
                using var c = new PerformanceCounter(CounterCategory, counter, instance, true);
                return c.NextValue();
            }
            // UDP figures when the session runs over UDP, else TCP's.
            double rtt = Read("Current UDP RTT") is var udpRtt and > 0 ? udpRtt : Read("Current TCP RTT");
            double bw  = Read("Current UDP Bandwidth") is var udpBw and > 0 ? udpBw : Read("Current TCP Bandwidth");
            return new QualitySample(DateTime.Now, rtt, bw, Read("Loss Rate"));
        }
        catch
        {
            return null;   // no counters for this session (or on this system)
        }
    }

    /// <summary>
    /// Red limits are tested first, then Amber, and any single metric decides. For example, RTT 200
    /// ms, loss 0.5 % and 5000 Kbps give Amber from the RTT alone; the same figures with 400 Kbps
    /// give Red.
    /// </summary>
    public static QualityLevel Classify(QualitySample s) =>
        s.RttMs >= RedRttMs || s.LossPercent >= RedLossPercent || s.BandwidthKbps < RedBandwidthKbps ? QualityLevel.Red
        : s.RttMs >= AmberRttMs || s.LossPercent >= AmberLossPercent || s.BandwidthKbps < AmberBandwidthKbps ? QualityLevel.Amber
        : QualityLevel.Green;

    // The level follows the latest sample once the warm-up is over;
    // the aggregate covers every sample of the tracked session.
    public static RdpSessionQualityState Evaluate(IReadOnlyList<QualitySample> samples)
    {
        // With no samples the state is Grey with empty metric texts.
        if (samples.Count == 0)
            return new RdpSessionQualityState(QualityLevel.Grey, "No active RDP session", "", "");

        var last = samples[samples.Count - 1];
        // Bandwidth is shown in Mbps by dividing by 1000, so 2500 Kbps shows as 2.5 Mbps.
        string current = $"Now:     RTT {last.RttMs:0} ms · {last.BandwidthKbps / 1000:0.0} Mbps · loss {last.LossPercent:0.0}%";
        string aggregate = $"Session: RTT avg {samples.Average(s => s.RttMs):0} / max {samples.Max(s => s.RttMs):0} ms · " +
                           $"min {samples.Min(s => s.BandwidthKbps) / 1000:0.0} Mbps · loss avg {samples.Average(s => s.LossPercent):0.0}% · " +
                           $"{samples.Count} samples";
        // Both metric texts are filled in during warm-up; only the level waits. For example, 2
        // samples give "Warming up (2/3)".
        if (samples.Count < WarmupSamples)
            return new RdpSessionQualityState(QualityLevel.Warming, $"Warming up ({samples.Count}/{WarmupSamples})", current, aggregate);

        // The level comes from the last sample only, not from the averages.
        var level = Classify(last);
        // Classify returns only Green, Amber or Red, so the default arm means Red.
        string label = level switch
        {
            QualityLevel.Green => "Good connection",
            QualityLevel.Amber => "Degraded connection",
            _                  => "Poor connection",
        };
        return new RdpSessionQualityState(level, label, current, aggregate);
    }
}
