/*
 * Runs the worker executable as a child process, either to enumerate sources or to acquire into a
 * cycle folder. Each JSON line the worker prints is forwarded to the caller's callback. Active and
 * ActiveCycle are set only while Run is in progress. That lets RequestStop ask a running
 * acquisition to stop by writing a stop.request file, and lets KillOwnWorker end the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using AutoAdvance.Core;

namespace AutoAdvance.Desktop;
internal sealed class WorkerClient
{
    public Process? Active { get; private set; }
    public string? ActiveCycle { get; private set; }
    public async Task<int> Run(BrokerSettings settings, bool enumerate, string? source, string cycle, Action<JsonElement> receive)
    {
        settings.Validate();
        var worker = Paths.Worker(settings);
        if (!File.Exists(worker)) throw new FileNotFoundException("Module TWAIN absent. Executer Build.ps1.", worker);
        var psi = new ProcessStartInfo(worker) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true, WorkingDirectory = Paths.Workspace };
        psi.ArgumentList.Add(enumerate ? "--enumerate" : "--acquire"); psi.ArgumentList.Add("--dsm"); psi.ArgumentList.Add(settings.Dsm);
        if (!enumerate)
        {
            Directory.CreateDirectory(cycle);
            psi.ArgumentList.Add("--source"); psi.ArgumentList.Add(source ?? "");
            psi.ArgumentList.Add("--outdir"); psi.ArgumentList.Add(cycle);
            psi.ArgumentList.Add("--timeout-seconds"); psi.ArgumentList.Add(settings.CaptureTimeoutSeconds.ToString());
        }
        using var process = new Process { StartInfo = psi }; this.Active = process; this.ActiveCycle = enumerate ? null : cycle;
        try
        {
        if (!process.Start()) throw new IOException("Impossible de lancer le module TWAIN.");
        // Both pipes are drained alongside the wait, so the child cannot block on a full output
        // buffer.
        var error = process.StandardError.ReadToEndAsync();
        var output = ReadLines(process.StandardOutput, receive);
        var exited = process.WaitForExitAsync();
        // Enumeration gets 30 seconds and acquisition gets its capture timeout plus 15 seconds. On
        // timeout the process is killed and the remaining stdout is still delivered before the
        // exception.
        var timeout = Task.Delay(TimeSpan.FromSeconds(enumerate ? 30 : settings.CaptureTimeoutSeconds + 15));
        if (await Task.WhenAny(exited, timeout) != exited)
        { process.Kill(); await process.WaitForExitAsync(); await output; throw new TimeoutException("Module TWAIN bloque: processus d'acquisition arrete. Le lot deja recu est conserve."); }
        await output; var stderr = await error;
        // Any stderr text reaches the callback once, as a synthetic stderr message after all
        // stdout lines.
        if (!string.IsNullOrWhiteSpace(stderr)) receive(JsonSerializer.SerializeToElement(new { type = "stderr", data = new { message = stderr } }));
        return process.ExitCode;
        }
        finally { this.Active = null; this.ActiveCycle = null; }
    }
    private static async Task ReadLines(StreamReader reader, Action<JsonElement> receive)
    {
        string? line;
        // Lines longer than 1,000,000 characters, or that are not valid JSON, are skipped. Clone
        // keeps the element usable after the document is disposed.
        while ((line = await reader.ReadLineAsync()) is not null)
            if (line.Length <= 1_000_000)
                try { using var document = JsonDocument.Parse(line); receive(document.RootElement.Clone()); } catch (JsonException) { }
    }
    public void RequestStop() { if (ActiveCycle is not null) File.WriteAllText(Path.Combine(ActiveCycle, "stop.request"), "stop"); }
    public void KillOwnWorker()
    {
        var process = Active;
        if (process is { HasExited: false }) process.Kill();
    }
}
