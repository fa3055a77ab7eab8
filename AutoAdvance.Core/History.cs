/*
 * Models an image's editing history. ImageOperation records are the validated steps, ImageHistory
 * stores them with a cursor and an optional parameter-layer start, and EnhancementSnapshot splits
 * the active steps into legacy steps plus extracted settings. EnhancementDraft wraps snapshots in
 * an edit session with bounded undo and redo, gesture grouping and a committed baseline.
 * CapturePreset ties steps to a TWAIN source and re-stamps them when applied. Every Validate
 * method throws InvalidDataException on any out-of-range field.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace AutoAdvance.Core;
public sealed class EnhancementSnapshot : IEquatable<EnhancementSnapshot> {
    public static EnhancementSnapshot Original { get; } = new(EnhancementSettings.Neutral);
    public EnhancementSettings Settings { get; }
    private readonly ImageOperation[] _legacy;
    public bool HasLegacy => _legacy.Length > 0;
    public EnhancementSnapshot(EnhancementSettings settings, IEnumerable<ImageOperation>? legacy = null)
    { Settings = settings ?? throw new ArgumentNullException(nameof(settings)); _legacy = legacy?.ToArray() ?? []; foreach (var step in _legacy) step.Validate(); if (_legacy.Length + Settings.Operations().Length > 64) throw new InvalidDataException("Enhancement operation limit reached; original retained."); }
    public EnhancementSnapshot WithSettings(EnhancementSettings settings) => new(settings, _legacy);
    public static EnhancementSnapshot FromHistory(ImageHistory history)
    { history.Validate(history.ImageId, history.OriginalHash); var active = history.Steps.Take(history.Cursor).ToArray(); if (history.ParameterLayerStart is { } layerStart && history.Cursor >= layerStart && EnhancementSettings.TryExtract(active.Skip(layerStart), out var settings)) return new(settings, active.Take(layerStart)); if (EnhancementSettings.TryExtract(active, out settings)) return new(settings); return new(EnhancementSettings.Neutral, active); }
    /// <summary>
    /// The cursor is placed past the last step and the layer start is set to the legacy count, so
    /// FromHistory can split the steps at the same point.
    /// </summary>
    public ImageHistory ToHistory(Guid imageId, string hash) { var steps = _legacy.Concat(Settings.Operations()).ToArray(); return new(imageId, hash, steps, steps.Length, ParameterLayerStart: _legacy.Length); }
    public bool Equals(EnhancementSnapshot? other) => other is not null && Settings == other.Settings && _legacy.SequenceEqual(other._legacy);
    public override bool Equals(object? other) => Equals(other as EnhancementSnapshot);
    /// <summary>
    /// Only the legacy count is hashed, which still agrees with Equals because equal snapshots have
    /// equal legacy lengths.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Settings, _legacy.Length);
}
public sealed class EnhancementDraft {
    public EnhancementSnapshot Current { get; private set; }
    public EnhancementSnapshot Baseline { get; private set; }
    private readonly List<EnhancementSnapshot> _undo = [], _redo = [];
    /// <summary>
    /// This holds the snapshot from before the gesture. While it is set, Set pushes nothing, so a
    /// whole drag becomes one undo entry.
    /// </summary>
    private EnhancementSnapshot? _gesture;
    public int UndoCount => _undo.Count;
    public bool CanRedo => _redo.Count > 0;
    public bool Dirty => !Current.Equals(Baseline);
    public EnhancementDraft(EnhancementSnapshot snapshot) => Current = Baseline = snapshot;
    /// <summary>
    /// Because of ??=, a repeated BeginGesture keeps the first starting point.
    /// </summary>
    public void BeginGesture() => _gesture ??= Current;
    /// <summary>
    /// A gesture that ends where it began leaves the undo stack untouched.
    /// </summary>
    public void EndGesture() { if (_gesture is EnhancementSnapshot before && !before.Equals(Current)) Push(before); _gesture = null; }
    public void CancelGesture() { if (_gesture is EnhancementSnapshot before) Current = before; _gesture = null; }
    /// <summary>
    /// Undo keeps at most 50 entries, dropping the oldest, and any new change clears redo.
    /// </summary>
    private void Push(EnhancementSnapshot before) { _undo.Add(before); if (_undo.Count > 50) _undo.RemoveAt(0); _redo.Clear(); }
    public void Set(EnhancementSnapshot snapshot) { if (Current.Equals(snapshot)) return; if (_gesture is null) Push(Current); Current = snapshot; }
    public void Revert() { EndGesture(); Set(EnhancementSnapshot.Original); }
    /// <summary>
    /// The open gesture is closed first, so its change is on the undo stack before stepping back.
    /// </summary>
    public void Undo() { EndGesture(); if (_undo.Count == 0) return; _redo.Add(Current); Current = _undo[^1]; _undo.RemoveAt(_undo.Count - 1); }
    public void Redo() { EndGesture(); if (_redo.Count == 0) return; _undo.Add(Current); Current = _redo[^1]; _redo.RemoveAt(_redo.Count - 1); }
    /// <summary>
    /// After this call Dirty reads false until Current changes again.
    /// </summary>
    public void Committed() { EndGesture(); Baseline = Current; }
}
public sealed record ImageOperation(Guid Id,string Kind,double Value,int AlgorithmVersion,DateTimeOffset Time,string Provenance,Guid? PresetVersion=null){
 public static ImageOperation Create(string kind,double value,string provenance="manual",Guid? preset=null)=>new(Guid.NewGuid(),kind,value,1,DateTimeOffset.UtcNow,provenance,preset);
 /// <summary>
 /// Sharpness must lie between 0 and 300, and other kinds between -100 and 100. For example,
 /// contrast 250 throws. Capture-preset steps also need a non-empty preset version.
 /// </summary>
 public void Validate(){if(Id==Guid.Empty||AlgorithmVersion!=1||Kind is not("brightness" or "contrast" or "histogram" or "sharpness")||!double.IsFinite(Value)||Value<(Kind=="sharpness"?0:-100)||Value>(Kind=="sharpness"?300:100)||Time==default||Provenance is not("manual" or "capture-preset")||(Provenance=="capture-preset"&&(PresetVersion is null||PresetVersion==Guid.Empty)))throw new InvalidDataException("Unknown or invalid image operation; output refused."); }
}
public sealed record ImageHistory(Guid ImageId,string OriginalHash,ImageOperation[] Steps,int Cursor,int SchemaVersion=1,int? ParameterLayerStart=null,Guid? CapturePresetVersion=null){
 /// <summary>
 /// Cloning the array is enough here because the operation records themselves are immutable.
 /// </summary>
 public ImageHistory Snapshot()=>this with{Steps=(ImageOperation[])Steps.Clone()};
 /// <summary>
 /// The id must match and be non-empty, and the hash must match and be exactly 64 hex digits. Step
 /// IDs must be unique, and the parameter layer's tail must extract as settings.
 /// </summary>
 public void Validate(Guid id,string hash){if(SchemaVersion!=1||ImageId!=id||id==Guid.Empty||OriginalHash!=hash||hash.Length!=64||hash.Any(c=>!Uri.IsHexDigit(c))||Steps is null||Steps.Length>64||Cursor<0||Cursor>Steps.Length)throw new InvalidDataException("Invalid image history identity, schema, length or cursor.");foreach(var step in Steps)(step??throw new InvalidDataException("Missing operation.")).Validate();if(Steps.Select(s=>s.Id).Distinct().Count()!=Steps.Length)throw new InvalidDataException("Duplicate operation ID.");if(CapturePresetVersion is Guid preset && preset==Guid.Empty)throw new InvalidDataException("Invalid preset provenance.");if(ParameterLayerStart is {} start && (start<0||start>Steps.Length||!EnhancementSettings.TryExtract(Steps.Skip(start),out _)))throw new InvalidDataException("Invalid parameter layer.");}
 /// <summary>
 /// This is true when no steps are active, because All over an empty sequence returns true.
 /// </summary>
 public bool Neutral=>Steps.Take(Cursor).All(s=>s.Value==0);
}
public sealed record CapturePreset(TwainSource Source,Guid Version,ImageOperation[] Steps,int? ParameterLayerStart=null){
 public CapturePreset Snapshot()=>this with{Steps=(ImageOperation[])Steps.Clone()};
 public void Validate(){if(Source is null||string.IsNullOrEmpty(Source.Name)||Source.Name.Length>255||Source.Architecture is not("x86" or "x64")||Source.Dsm is not("legacy" or "modern")||Version==Guid.Empty||Steps is null||Steps.Length>64)throw new InvalidDataException("Invalid capture preset.");foreach(var step in Steps)step.Validate();if(ParameterLayerStart is {} start && (start<0||start>Steps.Length||!EnhancementSettings.TryExtract(Steps.Skip(start),out _)))throw new InvalidDataException("Invalid preset parameter layer.");}
 /// <summary>
 /// Each step gets a fresh ID, the current time, capture-preset provenance and this preset's
 /// Version, so the results pass ImageOperation.Validate.
 /// </summary>
 public ImageOperation[] AppliedSteps(){Validate();return Steps.Select(s=>ImageOperation.Create(s.Kind,s.Value,"capture-preset",Version)).ToArray();}
}
