using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The answer the next confirmation asked from this window or a window it owns receives instead
    /// of a user's click ("Yes", "No", ...); it is used once.
    /// </summary>
    internal PromptHook Prompt { get; } = new();

    internal sealed class PromptHook
    {
        internal string? Answer { get; set; }
    }

    private sealed partial class ThumbnailScenario
    {
        public List<string> report;
        public string reportPath;
        public MainWindow w;
        public PoolImage item;
        public AdjustmentWindow editor;
        public TaskCompletionSource<BitmapSource> oldRevision;
        public int tries;
        public MainWindow cache;
        public PoolImage evicted;
        public int calls;
        public TaskCompletionSource<BitmapSource> gate;
    }

    /// <summary>
    /// --source-window-test HANDLE PID: a harness names a window of another process and that
    /// process's id. The capture window must take exactly that window as its owner, and refuse the
    /// same handle claimed for another process.
    /// </summary>
    internal static async Task RunSourceWindowTest(string handle, string processId)
    {
        List<string> report = [];
        void Check(bool result, string message)
        {
            if (!result) throw new Exception(message);
            report.Add("PASS " + message);
        }
        var window = new MainWindow(null, () => Task.FromResult<IReadOnlyList<TwainSource>>([]));
        Check(!HostWindow.Attach(window, handle, (uint.Parse(processId, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture)), "source window refused for another process");
        Check(HostWindow.Attach(window, handle, processId), "source window of the named process accepted");
        window.Show();
        await Task.Delay(150);
        Check(new WindowInteropHelper(window).Owner.ToString(CultureInfo.InvariantCulture) == handle, "capture window keeps the source window as owner after Show");
        window.Close();
        File.WriteAllLines(Path.Combine(Paths.Workspace, "diagnostics", "source-window-test.txt"), report);
    }

    /// <summary>
    /// --broker-ui-test: the harness's images go through the window's own import, in name order,
    /// and Done is pressed through its routed click, so the host receives them as a user would
    /// send them.
    /// </summary>
    internal async Task RunBrokerUiTest(string imageDirectory)
    {
        foreach (var path in Directory.GetFiles(imageDirectory).Order()) AddImage(path, "Synthetic host harness");
        ExportButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        while (_delivering) await Task.Delay(25);
        if (_broker?.Sent != true) throw new InvalidOperationException("Synthetic broker UI delivery failed.");
        await BrokerLifetime;
    }

    /// <summary>
    /// The dental step of --ui-test: a copy of a built-in template is edited through the template
    /// editor's own fields and Save button, then reloaded from the user templates' folder.
    /// </summary>
    private async Task RunDentalUiTests(List<string> report)
    {
        var editor = new TemplateEditor(_templates, DentalTemplates.Bitewings().Duplicate(L.T("MyTemplate"))) { Owner = this };
        editor.Show();
        await Task.Delay(80);
        editor.RunSyntheticTests();
        editor.Close();
        report.Add("PASS actual WPF template editor: routed field edits saved and reloaded");
    }

    /// <summary>
    /// Queued behind a click that opens an editor: closes the editors that are open, then hands
    /// the focus back to the window that owned each.
    /// </summary>
    private void CloseEditorsAndActivateOwners()
    {
        foreach (var editor in Application.Current.Windows.OfType<AdjustmentWindow>().Where(e => e.IsVisible).ToArray())
        {
            var owner = editor.Owner;
            editor.Close();
            owner?.Activate();
        }
    }
}
