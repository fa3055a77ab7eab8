using System.IO;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;

internal sealed record ConnectionEvidence(uint HostPid, int BrokerPid, int BrokerBits, string BrokerVersion,
    string SourceVersion, int SourceBits, ulong SourceSession, DateTimeOffset ConnectedUtc);

/// <summary>
/// Journal for one session's delivery.json; every write happens under the session's delivery lease.
/// </summary>
internal sealed class DeliveryJournal
{
    private readonly CaptureSession _session;
    private readonly object _images, _connection;
    private readonly string _variant, _mechanism;
    private readonly int _count;
    private readonly Action<string, object> _write;
    private bool _committed;
    private Guid[] _ack = Array.Empty<Guid>();
    private Guid[] _skipped = Array.Empty<Guid>();
    private string _state = "ready";

    internal DeliveryJournal(CaptureSession session, object images, string variant, string mechanism, int count,
        object connection, Action<string, object>? write = null)
    {
        _session = session; _images = images; _variant = variant; _mechanism = mechanism; _count = count;
        _connection = connection;
        _write = write ?? CaptureSession.AtomicJson<object>;
    }

    /// <summary>
    /// pending is expected minus acknowledged: 5 expected with 3 acknowledged gives 2.
    /// </summary>
    private object Payload(string state, Guid[] acknowledged, Guid[] skipped, string connectionStatus) =>
        new { schema = 2, exportProtocol = 1, images = _images, variant = _variant, state, mechanism = _mechanism,
            expected = _count, acknowledged, skipped, pending = _count - acknowledged.Length, connection = _connection,
            connectionStatus, updatedUtc = DateTimeOffset.UtcNow,
            dataContract = "Skipped/partial images remain undispatched; ENDXFER does not prove durable host storage" };

    internal void Commit(string state, IEnumerable<Guid> acknowledged, IEnumerable<Guid> skipped)
    {
        // Materialized once so the written file and the kept snapshot hold the same ids.
        Guid[] ack = acknowledged.ToArray(), skip = skipped.ToArray();
        // Failing to get the lease is reported as the session being disposed.
        if (!_session.TryWithDeliveryLease(() =>
            {
            _write(Path.Combine(_session.Root, "delivery.json"), Payload(state, ack, skip, "connected"));
            // Only populate the terminal-completion snapshot after its witness
            // has landed; a throwing write must not leave a stale snapshot from
            // an earlier state for End to project as a successful completion.
            _ack = ack; _skipped = skip; _state = state; _committed = true;
            })) throw new ObjectDisposedException(nameof(CaptureSession));
    }

    /// <summary>
    /// Host completion is checked only after a committed state with every image acknowledged and
    /// none skipped.
    /// </summary>
    internal bool VerifyCompletion() => _session.TryWithDeliveryLease(() =>
        { if (_committed && _ack.Length == _count && _skipped.Length == 0) _session.VerifyHostCompletion(); });

    internal bool End(string reason)
    {
        // A connection status without a prior durable transfer state is both
        // false and unclosable, so hiding it is the safe boundary.
        if (!_committed) return false;
        // "connected" is only written by Commit; End accepts just these four terminal statuses.
        if (reason is not ("disconnected" or "interrupted" or "cancelled" or "error"))
            throw new ArgumentException("Unknown connection status.");
        try
        {
            // Terminal connection statuses may still verify complete delivery;
            // file artifact errors remain converted into the bool result.
            return _session.TryWithDeliveryLease(() =>
            {
                // Rewrites the last committed state with the terminal status; the transfer state
                // itself is not changed.
                _write(Path.Combine(_session.Root, "delivery.json"), Payload(_state, _ack, _skipped, reason));
                if (_ack.Length == _count && _skipped.Length == 0) _session.VerifyHostCompletion();
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }
}
