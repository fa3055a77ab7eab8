/*
 * Resolves the folders the desktop app uses. Workspace is found once, by walking up from the
 * application directory to the first folder holding an AUTOADVANCE.WORKSPACE marker, falling back
 * to a folder under local application data. The data, settings and worker paths are all built from
 * it.
 */
using System;
using System.IO;
using System.Linq;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;
internal static class Paths
{
    public static string Workspace { get; } = FindWorkspace();
    /// <summary>
    /// Recomputed on every read. Any listed flag on the command line selects the workspace's data
    /// folder; otherwise AUTOADVANCE_TEST_ROOT is used when set, or else artifacts/test-data under
    /// the workspace.
    /// </summary>
    public static string Data => Environment.GetCommandLineArgs().Any(a => a is "--negotiation-audit-test" or "--interop-ui-test" or "--config-test" or "--broker-test" or "--stress-test" or "--usability-test" or "--polish-recovery-test" or "--clean-workspace-test" or "--enhancement-test" or "--image-edits-test" or "--preview-reliability-test" or "--workflow-test" or "--presentation-test" or "--ui-test" or "--source-window-test" or "--smoke-test" or "--verify-host-results") ? Path.Combine(Workspace, "data") : Environment.GetEnvironmentVariable("AUTOADVANCE_TEST_ROOT") ?? Path.Combine(Workspace, "artifacts", "test-data");
    public static string Settings => Path.Combine(Data, "settings.json");
    public static void Ensure() { Directory.CreateDirectory(Data); Directory.CreateDirectory(Path.Combine(Data, "sessions")); Directory.CreateDirectory(Path.Combine(Workspace, "diagnostics")); }
    private static string FindWorkspace() => ResolveWorkspace(AppContext.BaseDirectory, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    internal static string ResolveWorkspace(string baseDirectory, string localData)
    {
        for (var directory = new DirectoryInfo(baseDirectory); directory is not null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "AUTOADVANCE.WORKSPACE"))) return directory.FullName;
        return Path.Combine(localData, "AutoAdvance-Poc");
    }
    /// <summary>
    /// The worker lives in a sibling of the application directory, named after the configured
    /// architecture.
    /// </summary>
    public static string Worker(BrokerSettings settings) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "worker-" + settings.WorkerArchitecture, "AutoAdvance.Worker.exe"));
}
