using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoAdvance.Core;
namespace AutoAdvance.Desktop;
internal static class WorkflowTests
{
    /// <summary>
    /// The capture workflow's model without a window: filling a template, the retake, overflow,
    /// moving with undo, and the settings the capture loop obeys.
    /// </summary>
    internal static void Models()
    {
        var report = new List<string>();
        void Pass(bool ok, string name) { if (!ok) throw new Exception("Workflow: " + name); report.Add("PASS " + name); }
        void Refused(Action action, string name)
        {
            var refused = false;
            try { action(); }
            catch (InvalidDataException) { refused = true; }
            Pass(refused, name);
        }
        string root = Path.Combine(Paths.Data, "workflow-model-" + Guid.NewGuid().ToString("N"));
        string[] files = Directory.GetFiles(TestImages.Generate(Path.Combine(root, "input"))).Order().ToArray();
        DentalTemplate template = DentalTemplates.TwoBitewings();
        using (var session = new CaptureSession(Path.Combine(root, "sessions"), template))
        {
            PoolImage Add(int n) => session.AddFile(files[n], Images.Inspect(files[n]).Metadata, "Synthetic");
            int Slot(PoolImage image) => session.Images.Single(i => i.Id == image.Id).Slot;
            var first = Add(0);
            Pass(!session.IsTemplateFull && session.NextSlot == 1, "capture advances to the next position");
            var second = Add(1);
            Pass(session.IsTemplateFull, "template full once every position holds an image");
            // A retake re-arms the deleted position, so the template is not full until it is
            // filled again, and the new image takes the same stable slot.
            session.Delete(first.Id, true);
            Pass(!session.IsTemplateFull && session.NextSlot == first.Slot, "retake re-arms the deleted position");
            var retake = Add(2);
            Pass(retake.Slot == first.Slot && retake.SlotId == first.SlotId && session.IsTemplateFull, "retake fills the same stable position");
            var extra = Add(3);
            Pass(extra.Slot == template.Slots.Length && session.Images.Count == 3, "capture past a full template goes to overflow");
            // An overflow image dropped on an occupied position swaps with it; one Undo restores
            // both, and Redo replays the same swap.
            session.MoveOrSwap(session.Id, extra.Id, session.OrganizationSlot(extra.Slot), session.OrganizationSlot(second.Slot));
            Pass(Slot(extra) == second.Slot && Slot(second) == extra.Slot, "move onto an occupied position swaps");
            session.Undo();
            Pass(Slot(extra) == extra.Slot && Slot(second) == second.Slot, "undo restores both positions");
            session.Redo();
            Pass(Slot(extra) == second.Slot && Slot(second) == extra.Slot, "redo replays the swap");
        }
        // The loop stops on a full template unless told otherwise, relaunches after 1 to 30
        // seconds and gives the worker 30 s to 1 h.
        Pass(new BrokerSettings().StopWhenTemplateFull, "auto-stop on full template by default");
        Refused(() => new BrokerSettings { RelaunchSeconds = 0 }.Validate(), "relaunch delay below 1 s refused");
        Refused(() => new BrokerSettings { RelaunchSeconds = 31 }.Validate(), "relaunch delay above 30 s refused");
        Refused(() => new BrokerSettings { CaptureTimeoutSeconds = 29 }.Validate(), "capture timeout below 30 s refused");
        Refused(() => new BrokerSettings { CaptureTimeoutSeconds = 3601 }.Validate(), "capture timeout above 1 h refused");
        File.WriteAllLines(Path.Combine(Paths.Workspace, "diagnostics", "workflow-model-tests.txt"), report);
    }
}
