using System.Windows;
using System.Windows.Controls;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;

/// <summary>
/// Language and theme. They are saved for the next start; the running windows keep the ones
/// applied, so an open batch is never rebuilt.
/// </summary>
public sealed class PreferencesWindow : Window
{
    private static readonly string[] LanguageCodes = ["fr", "en", "es"], ThemeCodes = ["light", "dark", "system"];
    private readonly BrokerSettings _settings;
    private readonly string _path;

    internal readonly ComboBox Languages = new(), Themes = new();
    internal readonly Button SaveButton = new();
    private readonly TextBlock _notice = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 16) };

    public PreferencesWindow(BrokerSettings settings, string settingsPath)
    {
        _settings = settings; _path = settingsPath;
        Title = L.T("Preferences"); Width = 420; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Surface"); SetResourceReference(ForegroundProperty, "Text");
        StackPanel root = new() { Margin = new Thickness(24) }; Content = root;
        // Each language is named in itself (the same text in every language), so it can be found
        // whatever language is showing.
        Languages.ItemsSource = new[] { L.T("LanguageFr"), L.T("LanguageEn"), L.T("LanguageEs") };
        Languages.SelectedIndex = Math.Max(0, Array.IndexOf(LanguageCodes, settings.Language));
        Themes.ItemsSource = new[] { L.T("ThemeLight"), L.T("ThemeDark"), L.T("ThemeSystem") };
        Themes.SelectedIndex = Math.Max(0, Array.IndexOf(ThemeCodes, settings.Theme));
        Field("Language", Languages); Field("Theme", Themes);
        _notice.Text = L.T("PreferencesRestart"); root.Children.Add(_notice);
        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right }; root.Children.Add(actions);
        Button close = new() { Content = L.T("Cancel"), IsCancel = true }; SaveButton.Content = L.T("Save");
        foreach (var button in new[] { close, SaveButton })
        {
            button.MinWidth = 90; button.MinHeight = 32; button.Padding = new Thickness(12, 4, 12, 4); button.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(button);
        }
        close.Click += (_, _) => Close();
        SaveButton.Click += (_, _) => Save();

        void Field(string key, Control field)
        {
            root.Children.Add(new TextBlock { Text = L.T(key), Margin = new Thickness(0, 8, 0, 4) });
            System.Windows.Automation.AutomationProperties.SetName(field, L.T(key));
            root.Children.Add(field);
        }
    }

    private void Save()
    {
        try
        {
            // Read from the file, so the fields this window does not show, unknown ones included,
            // are written back as they are.
            var cfg = BrokerSettings.Load(_path);
            cfg.Language = LanguageCodes[Languages.SelectedIndex]; cfg.Theme = ThemeCodes[Themes.SelectedIndex];
            CaptureSession.AtomicJson(_path, cfg);
            // The open settings follow the file, so a later write of them keeps the choice; the
            // language and theme on screen change only at the next start.
            _settings.Language = cfg.Language; _settings.Theme = cfg.Theme;
            Close();
        }
        catch (Exception error) { _notice.Text = L.Error(error); }
    }
}
