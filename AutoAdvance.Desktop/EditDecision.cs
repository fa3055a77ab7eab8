namespace AutoAdvance.Desktop;

/// <summary>
/// The answer to unsaved template changes. The member names are also the keys of the dialog's
/// button texts.
/// </summary>
internal enum EditDecision { Save, Discard, Cancel }
