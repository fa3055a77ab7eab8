using System.Security.Cryptography;
using System.Text.Json;

namespace AutoAdvance.Core;

public sealed record TwainSource(string Name, string Architecture, string Dsm)
{
    public override string ToString() => Name;
    /// <summary>
    /// Rejects blank names, names over 255 characters, and any name containing one of the listed
    /// words in any letter case.
    /// </summary>
    public static bool Allowed(string name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 255 && !new[] { "AutoAdvance", "Shim", "Orthophos" }.Any(x => name.Contains(x, StringComparison.OrdinalIgnoreCase));
}

public sealed class SourceSelection(BrokerSettings settings, Action<BrokerSettings> persist)
{
    private readonly Action<BrokerSettings> _persist = persist;
    private long _generation, _choice;
    private bool _closed;
    public BrokerSettings Settings { get; } = settings;
    /// <summary>
    /// Rebuilt from the current settings on each read, so it reflects the last choice that was
    /// persisted.
    /// </summary>
    public TwainSource? Saved => string.IsNullOrEmpty(Settings.PreferredSource) ? null : new(Settings.PreferredSource!, Settings.WorkerArchitecture, Settings.Dsm);
    public TwainSource? Selected { get; private set; } = string.IsNullOrEmpty(settings.PreferredSource) ? null : new(settings.PreferredSource!, settings.WorkerArchitecture, settings.Dsm);
    public IReadOnlyList<TwainSource> Available { get; private set; } = [];
    public bool Simulation { get; private set; }
    public bool Discovering { get; private set; }
    public string? Error { get; private set; }
    /// <summary>
    /// The record's equality compares Name, Architecture and Dsm, so a saved source with a
    /// different Dsm does not count as verified.
    /// </summary>
    public bool Verified => !Discovering && Error is null && Selected is not null && Available.Contains(Selected);

    public void Choose(TwainSource? source)
    {
        if (_closed) return;
        // Only a source returned by discovery may be chosen; null switches to simulation and
        // leaves the settings untouched.
        if (source is not null && !Available.Contains(source)) throw new InvalidOperationException("Source non vérifiée.");
        if (source is not null)
        {
            // Keeps the old values so that a failed persist restores them and rethrows before
            // Selected changes.
            var previous = (Settings.PreferredSource, Settings.WorkerArchitecture, Settings.Dsm);
            Settings.PreferredSource = source.Name;
            Settings.WorkerArchitecture = source.Architecture;
            Settings.Dsm = source.Dsm;
            try { _persist(Settings); }
            catch { (Settings.PreferredSource, Settings.WorkerArchitecture, Settings.Dsm) = previous; throw; }
        }
        // Counting choices lets an in-flight Discover detect a user choice and leave Selected
        // alone.
        _choice++;
        Selected = source;
        Simulation = source is null;
    }

    public async Task Discover(Func<Task<IReadOnlyList<TwainSource>>> enumerate)
    {
        if (_closed) return;
        // Each call takes a new generation; a later Discover or Close makes this call's results
        // stale, so they are dropped.
        var generation = ++_generation;
        var choice = _choice;
        Discovering = true;
        Error = null;
        try
        {
            var found = await enumerate();
            if (_closed || generation != _generation) return;
            Available = found.Where(s => TwainSource.Allowed(s.Name)).Distinct().ToArray();
            // Restores the saved source only if nothing was chosen during enumeration and
            // simulation is off.
            if (choice == _choice && !Simulation) Selected = Saved;
        }
        catch (Exception ex)
        {
            if (_closed || generation != _generation) return;
            Available = [];
            Error = ex.Message;
        }
        finally
        {
            // Only the latest call clears the flag, so an older call finishing first does not hide
            // a newer one still running.
            if (!_closed && generation == _generation) Discovering = false;
        }
    }

    public void Close() { _closed = true; _generation++; Discovering = false; }
}
