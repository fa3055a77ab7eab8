/*
 * Routes the WPF application's startup by command-line flag. Data folders are prepared first, then
 * the first matching flag picks one path. Most flags run a self-test or harness and shut down with
 * an exit code. The broker path connects to a host and either runs a synthetic delivery harness or
 * shows a window tied to the host process. With no recognized flag, the normal main window opens.
 * Any exception is caught once at the end, written to a mode-specific error file, and ends the
 * process with exit code 1.
 */
using System.IO;
using System.Windows.Interop;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;

public partial class App : System.Windows.Application
{
    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Returns the argument after the given flag, or "" when the flag is absent or last; for
        // args ["--broker","p1","--token"], Arg("--broker") is "p1" and Arg("--token") is "".
        string Arg(string name)
        {
            var idx = Array.IndexOf(e.Args, name);
            return idx >= 0 && idx + 1 < e.Args.Length ? e.Args[idx + 1] : "";
        }
        try
        {
            // Runs before every branch, so the negotiation audit below is the only mode that
            // starts without loading settings, language and theme.
            Paths.Ensure();
            if (e.Args.Contains("--negotiation-audit-test"))
            {
                // OnExplicitShutdown keeps the application alive while the test runs with no open
                // window; only the explicit Shutdown call ends it and sets the exit code.
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                NegotiationAuditTests.Run(); Shutdown(0); return;
            }
            var settings = BrokerSettings.Load(Paths.Settings);
            L.Apply(settings.Language);
            Theme.Apply(settings.Theme);
            // Flags are checked in this order and the first match wins, so args holding both
            // --ui-test and --smoke-test run only the smoke test.
            if (e.Args.Contains("--interop-ui-test"))
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                await Desktop.MainWindow.RunInteropUiTests(); Shutdown(0); return;
            }
            if (e.Args.Contains("--usability-test"))
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                await Desktop.MainWindow.RunUsabilityTests(); Shutdown(0); return;
            }
            if (e.Args.Contains("--polish-recovery-test"))
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                await Desktop.MainWindow.RunPolishRecoveryTests(); Shutdown(0); return;
            }
            if (e.Args.Contains("--enhancement-test"))
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                await Desktop.MainWindow.RunEnhancementTests(); Shutdown(0); return;
            }
            if (e.Args.Contains("--clean-workspace-test"))
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                await Desktop.MainWindow.RunCleanWorkspaceTests(); Shutdown(0); return;
            }
            if (e.Args.Contains("--preview-reliability-test"))
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                await Desktop.MainWindow.RunPreviewReliabilityTests(); Shutdown(0); return;
            }
            if (e.Args.Contains("--image-edits-test"))
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                ImageEditsTests.Models();
                // A null broker and a source provider that yields an empty list let the window run
                // without a host connection or scanner sources.
                var window = new MainWindow(null, () => Task.FromResult<IReadOnlyList<TwainSource>>([]));
                window.Show();
                await window.RunImageEditsTests();
                window.Close();
                Shutdown(0);
                return;
            }
            if (e.Args.Contains("--workflow-test"))
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                var window = new MainWindow(null, () => Task.FromResult<IReadOnlyList<TwainSource>>([]));
                window.Show();
                await window.RunWorkflowTests([]);
                window.Close();
                Shutdown(0);
                return;
            }
            if (e.Args.Contains("--presentation-test"))
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                await Desktop.MainWindow.ProbePresentation(); Shutdown(0); return;
            }
            if (e.Args.Contains("--source-window-test"))
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                // Reads fixed positions 1 and 2 rather than the values after the flag, so
                // --source-window-test must be the first argument.
                await Desktop.MainWindow.RunSourceWindowTest(e.Args[1], e.Args[2]); Shutdown(0); return;
            }
            if (e.Args.Contains("--smoke-test")) { SmokeTest.Run(); Shutdown(0); return; }
            if (e.Args.Contains("--stress-test")) { SmokeTest.Stress(); Shutdown(0); return; }
            // Reads the value after the flag; if the flag is last, the index is out of range and
            // the outer catch ends with exit code 1.
            if (e.Args.Contains("--verify-host-results")) { HostResults.Verify(e.Args[Array.IndexOf(e.Args, "--verify-host-results") + 1]); Shutdown(0); return; }
            if (e.Args.Contains("--ui-test")) { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown; var window = new MainWindow(); window.Show(); await window.RunUiTests(); Shutdown(0); return; }
            // Keeps the default shutdown mode, so the application exits when this window closes.
            if (e.Args.Contains("--config")) { new ConfigWindow().Show(); return; }
            if (e.Args.Contains("--broker"))
            {
                ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                // A missing or non-numeric --host-pid makes uint.Parse throw before any
                // connection. The using declaration disposes the broker when OnStartup returns.
                using var broker = await BrokerConnection.Connect(Arg("--broker"), Arg("--token"), uint.Parse(Arg("--host-pid")), Arg("--host-xfer-mech"), Arg("--host-pixel-type"), Arg("--host-bit-depth"), Arg("--source-version"), Arg("--source-bits"), Arg("--source-session"));
                // A non-empty --broker-test directory selects the synthetic harness instead of the
                // interactive broker window.
                var brokerImageDirectory = Arg("--broker-test");
                if (brokerImageDirectory.Length > 0)
                {
                    if (e.Args.Contains("--broker-ui-test"))
                    {
                        var window = new MainWindow(broker, () => Task.FromResult<IReadOnlyList<TwainSource>>([]));
                        // A failed attach is fatal only when a host window was requested; without
                        // --host-window the window simply has no owner.
                        var ownerAttached = HostWindow.Attach(window, Arg("--host-window"), Arg("--host-window-pid"));
                        if (Arg("--host-window").Length > 0 && !ownerAttached) throw new InvalidOperationException("Synthetic broker owner attachment failed.");
                        window.Show();
                        // Checks that Show kept the owner handle: the handle is formatted as an
                        // invariant decimal string and compared with the --host-window argument.
                        if (ownerAttached && new WindowInteropHelper(window).Owner.ToString(System.Globalization.CultureInfo.InvariantCulture) != Arg("--host-window")) throw new InvalidOperationException("Synthetic broker owner changed after Show.");
                        await window.RunBrokerUiTest(brokerImageDirectory);
                        Shutdown(0); return;
                    }
                    using var session = new CaptureSession(Path.Combine(Paths.Data, "sessions"), "SYNTHETIC HOST HARNESS");
                    var files = Directory.GetFiles(brokerImageDirectory).Order().ToArray();
                    // With the variable set to "1", files are imported in reverse and then moved
                    // back to sorted order. For a, b, c, the import order is c, b, a, and the loop
                    // then places a in slot 0, b in 1 and c in 2, which exercises MoveOrSwap.
                    var reorderSetup = Environment.GetEnvironmentVariable("AUTOADVANCE_WORKFLOW_REORDER") == "1";
                    var imported = new Dictionary<string, Guid>();
                    foreach (var path in reorderSetup ? files.Reverse() : files)
                    {
                        var (metadata, _) = Images.Inspect(path);
                        // Maps each source path to its new image Id, so the reorder loop can find
                        // images by their sorted position.
                        imported[path] = session.AddFile(path, metadata, "Synthetic host harness", null, p => Images.Inspect(p).Metadata).Id;
                    }
                    if (reorderSetup)
                    {
                        for (int position = 0; position < files.Length; position++)
                        {
                            var image = session.Images.Single(item => item.Id == imported[files[position]]);
                            session.MoveOrSwap(session.Id, image.Id, session.OrganizationSlot(image.Slot), session.OrganizationSlot(position));
                        }
                    }
                    var variant = Environment.GetEnvironmentVariable("AUTOADVANCE_EDITS_VARIANT");
                    // Only these two values add the same brightness +20 and contrast −50 edits to
                    // every image and set the output variant. Any other value leaves images
                    // unedited.
                    if (variant is "Original" or "Current")
                    {
                        foreach (var image in session.Images)
                            session.CommitEdits(image.Id, [ImageOperation.Create("brightness", 20, "manual"), ImageOperation.Create("contrast", -50, "manual")]);
                        session.SetOutputVariant(variant);
                    }
                    // Results are recorded before sending, so they exist for --verify-host-results
                    // even when delivery fails.
                    HostResults.Record(session);
                    // Delivery failure writes delivery-error.json in the session root and exits
                    // with 2, which keeps it apart from the exit code 1 of the outer catch.
                    try { await broker.Send(session, _ => { }); Shutdown(0); }
                    catch (Exception error) { CaptureSession.AtomicJson(Path.Combine(session.Root, "delivery-error.json"), new { error = error.Message }); Shutdown(2); }
                    return;
                }
                // Opens the host process by the same --host-pid value, parsed here as int, so the
                // app can watch for its exit.
                using var hostProcess = System.Diagnostics.Process.GetProcessById(int.Parse(Arg("--host-pid")));
                var mainWindow = new MainWindow(broker);
                MainWindow = mainWindow;
                HostWindow.Attach(mainWindow, Arg("--host-window"), Arg("--host-window-pid"));
                // Under explicit shutdown, closing the main window must end the application
                // itself.
                mainWindow.Closed += (_, _) => Shutdown();
                mainWindow.Show();
                var hostExit = hostProcess.WaitForExitAsync();
                // If the host exits before the broker lifetime ends, the window is told the host
                // disconnected. In both cases the method then waits for the lifetime, so the
                // broker is disposed only after it completes.
                if (await Task.WhenAny(mainWindow.BrokerLifetime, hostExit) == hostExit) mainWindow.HostDisconnected();
                await mainWindow.BrokerLifetime;
                return;
            }
            // Reached only when no recognized flag is present.
            new MainWindow().Show();
        }
        catch (Exception error)
        {
            // Each test flag writes its own error file and exits with 1, so automated runs can
            // tell which mode failed.
            if (e.Args.Contains("--negotiation-audit-test"))
            {
                File.WriteAllText(Path.Combine(Paths.Data, "negotiation-audit-error.txt"), error.ToString()); Shutdown(1); return;
            }
            if (e.Args.Contains("--interop-ui-test"))
            {
                File.WriteAllText(Path.Combine(Paths.Data, "interop-ui-error.txt"), error.ToString()); Shutdown(1); return;
            }
            if (e.Args.Contains("--usability-test"))
            {
                File.WriteAllText(Path.Combine(Paths.Data, "usability-error.txt"), error.ToString()); Shutdown(1); return;
            }
            if (e.Args.Contains("--polish-recovery-test"))
            {
                // These modes write under Paths.Workspace/diagnostics, unlike the earlier ones,
                // which write to Paths.Data.
                File.WriteAllText(Path.Combine(Paths.Workspace, "diagnostics", "polish-recovery-test-error.txt"), error.ToString()); Shutdown(1); return;
            }
            if (e.Args.Contains("--enhancement-test"))
            {
                File.WriteAllText(Path.Combine(Paths.Workspace, "diagnostics", "enhancement-test-error.txt"), error.ToString()); Shutdown(1); return;
            }
            if (e.Args.Contains("--clean-workspace-test"))
            {
                File.WriteAllText(Path.Combine(Paths.Workspace, "diagnostics", "clean-workspace-test-error.txt"), error.ToString()); Shutdown(1); return;
            }
            if (e.Args.Contains("--preview-reliability-test"))
            {
                File.WriteAllText(Path.Combine(Paths.Workspace, "diagnostics", "preview-reliability-test-error.txt"), error.ToString()); Shutdown(1); return;
            }
            // Every other failure, including interactive, --config and --broker startup, lands in
            // startup-error.txt.
            File.WriteAllText(Path.Combine(Paths.Data, "startup-error.txt"), error.ToString());
            // The message box is skipped for automated modes so a run never waits on a dialog.
            // Plain --broker and normal startup still show it.
            if (!e.Args.Contains("--image-edits-test") && !e.Args.Contains("--workflow-test") && !e.Args.Contains("--presentation-test") && !e.Args.Contains("--smoke-test") && !e.Args.Contains("--stress-test") && !e.Args.Contains("--broker-test") && !e.Args.Contains("--ui-test") && !e.Args.Contains("--source-window-test") && !e.Args.Contains("--verify-host-results"))
                System.Windows.MessageBox.Show(error.Message, "AutoAdvance");
            // Exit code 1 marks a caught startup failure; delivery failures in the harness above
            // use 2 instead.
            Shutdown(1);
        }
    }
}
