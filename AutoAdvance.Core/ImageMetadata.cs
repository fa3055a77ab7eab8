/*
 * Defines immutable records for pooled capture images and the session manifest, plus mutable
 * broker settings read from JSON. Load deserializes the file when it exists, otherwise uses
 * defaults, and runs Validate in both cases. Validate rejects bad presets, oversized configuration
 * and invalid worker settings, but resets an unknown language or theme to its default instead of
 * failing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AutoAdvance.Core;

public sealed record ImageMetadata(int Width, int Height, int BitsPerPixel, string PixelFormat, double DpiX, double DpiY);

public sealed record PoolImage(Guid Id, int Sequence, int Slot, string FileName, string Origin,
    DateTimeOffset CapturedAt, string Sha256, ImageMetadata Metadata, string? EventId = null, string? SlotId = null, string? OriginalFileName = null);

public sealed record SessionManifest(Guid SessionId, DateTimeOffset CreatedAt, string Template,
    IReadOnlyList<PoolImage> Images, int SchemaVersion = 2, string Purpose = "ENGINEERING BETA - NON CLINICAL",
    int NextSlot = 0, int Sequence = 0, IReadOnlyList<string>? SeenEvents = null,
    DentalTemplate? TemplateSnapshot = null, IReadOnlyList<ImageHistory>? ImageHistories = null,
    string OutputVariant = "Original");

public sealed class BrokerSettings
{
    public CapturePreset[] CapturePresets { get; set; } = [];
    /// <summary>
    /// Validate rejects duplicate sources, so after it runs SingleOrDefault finds at most one match
    /// and does not throw; the caller gets a Snapshot rather than the stored preset.
    /// </summary>
    public CapturePreset? PresetFor(TwainSource source) => CapturePresets.SingleOrDefault(p => p.Source == source)?.Snapshot();
    public string Language { get; set; } = "en";
    public string Theme { get; set; } = "dark";
    public bool StopWhenTemplateFull { get; set; } = true;
    public string WorkerArchitecture { get; set; } = "x86";
    public string Dsm { get; set; } = "legacy";
    public string PreferredSource { get; set; } = "";
    public int RelaunchSeconds { get; set; } = 3;
    public int CaptureTimeoutSeconds { get; set; } = 900;
    /// <summary>
    /// Unknown JSON properties land here, so they survive re-serialization and count toward the 64
    /// KiB check.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
    public void Validate()
    {
        // JSON containing an explicit null overrides the empty-array initializer, hence the null
        // test.
        if (CapturePresets == null || CapturePresets.Length > 16) throw new InvalidDataException("Too many capture presets.");
        foreach (var preset in CapturePresets) preset.Validate();
        if (CapturePresets.Select(p => p.Source).Distinct().Count() != CapturePresets.Length) throw new InvalidDataException("Duplicate preset source.");
        // The size is measured before Language and Theme are normalized.
        if (JsonSerializer.SerializeToUtf8Bytes(this, CaptureSession.JsonOptions).Length > 65536) throw new InvalidDataException("Configuration exceeds the 64 KiB reload budget.");
        if (Language is not ("fr" or "en" or "es")) Language = "en";
        if (Theme is not ("light" or "dark" or "system")) Theme = "dark";
        if (WorkerArchitecture is not ("x86" or "x64")) throw new InvalidDataException("Architecture invalide.");
        if (Dsm is not ("legacy" or "modern")) throw new InvalidDataException("DSM invalide.");
        // Of the four architecture and DSM pairs, only x64 with legacy fails.
        if (WorkerArchitecture == "x64" && Dsm == "legacy") throw new InvalidDataException("Le module x64 exige le DSM moderne.");
        if (RelaunchSeconds is < 1 or > 30) throw new InvalidDataException("Delai: 1 a 30 secondes.");
        if (CaptureTimeoutSeconds is < 30 or > 3600) throw new InvalidDataException("Delai maximal: 30 a 3600 secondes.");
    }
    public static BrokerSettings Load(string file)
    {
        // The size is checked before reading. A file holding the JSON literal null fails with
        // "Configuration vide." rather than falling back to defaults.
        if (File.Exists(file) && new FileInfo(file).Length > 65536) throw new InvalidDataException("Configuration trop volumineuse.");
        var settings = File.Exists(file) ? JsonSerializer.Deserialize<BrokerSettings>(File.ReadAllText(file)) ?? throw new InvalidDataException("Configuration vide.") : new BrokerSettings();
        settings.Validate();
        return settings;
    }
}
