using Binder.Core;

namespace Binder.Pdf;

public static partial class Engine
{
    /// <summary>A build job that carries Compress: the ladder's rungs, the target, and keeping
    /// the original when nothing is gained.</summary>
    static JobResult RunCompress(JobSpec job, List<Src> srcs, Action<double, string> progress)
    {
        var c = job.Compress!;
        if (c.DropMetadata)
            job.Meta = new MetaSpec { Strip = true };
        long before = BytesBefore(job);
        // The whole of one source, in its order and unturned: kept as it is when nothing is gained.
        bool untouched = job.Sources.Count == 1 && job.Pages.Count == srcs[0].PageCount
            && job.Pages.Select((p, i) => p.IsSource && p.Page == i && p.Rot % 360 == 0).All(ok => ok);

        // With a target, the rungs from the gentlest until one fits; without, the spec as it is.
        var tries = c.Target > 0
            ? CompressSpec.Ladder.Select(r => { var s = c.Clone(); s.Dpi = r.Dpi; s.Quality = r.Quality; return (r.Label, Spec: s); }).ToList()
            : [(Level(c), c)];
        OutFile? best = null;
        CompressReport? report = null;
        string level = "";
        for (int i = 0; i < tries.Count; i++)
        {
            string text = tries.Count > 1 ? $"Trying {tries[i].Label.ToLowerInvariant()}…" : "Compressing…";
            var file = Write(job, srcs, Enumerable.Range(0, job.Pages.Count).ToList(), Scratch(job, $"try{i}.pdf"), tries[i].Spec,
                f => progress((i + f) / tries.Count, text), CancellationToken.None, out var r);
            // Only the smallest file so far is kept.
            if (best == null || file.Bytes < best.Bytes)
            {
                if (best != null)
                    File.Delete(best.Temp);
                (best, report, level) = (file, r, tries[i].Label);
            }
            else
                File.Delete(file.Temp);
            if (c.Target <= 0 || best.Bytes <= c.Target)
                break;
        }

        var result = new JobResult { Ok = true, Level = level, BytesBefore = before, BytesAfter = best!.Bytes, TargetMissed = c.Target > 0 && best.Bytes > c.Target };
        if (report is { Changed: > 0 })
            result.Notes.Add($"{Fmt.Count(report.Changed, "picture", "pictures")} of {report.Pictures} made smaller: {Fmt.Size(report.PictureBytesBefore)} of pictures became {Fmt.Size(report.PictureBytesAfter)}.");
        if (report is { Duplicates: > 0 })
            result.Notes.Add($"{Fmt.Count(report.Duplicates, "repeated picture or font", "repeated pictures and fonts")} stored once.");

        // An estimate always leaves its file, which the Compress page previews and judges itself.
        if (untouched && !job.Estimate && best.Bytes >= before)
        {
            File.Delete(best.Temp);
            result.KeptOriginal = true;
            result.BytesAfter = before;
            result.Message = $"{Path.GetFileName(job.Sources[0].Path)} is already as small as Binder can make it ({Fmt.Size(best.Bytes)} against {Fmt.Size(before)}), so the original was kept and nothing was written.";
            return result;
        }
        result.Files.Add(best);
        string name = Path.GetFileName(best.Path);
        result.Message = result.TargetMissed
            ? $"Could not get it under {Fmt.Size(c.Target)}: the smallest Binder could make is {Fmt.Size(best.Bytes)}, {Fmt.Size(best.Bytes - c.Target)} over, saved as {name}."
            : $"Saved {name}: {Fmt.Size(best.Bytes)}, {Fmt.Change(before, best.Bytes)}.";
        return result;
    }

    /// <summary>The rung of the ladder the spec is, or what it asks for when it is none.</summary>
    static string Level(CompressSpec c) =>
        CompressSpec.Ladder.FirstOrDefault(r => r.Dpi == c.Dpi && r.Quality == c.Quality).Label
        ?? $"Custom: {(c.Dpi > 0 ? c.Dpi + " dpi" : "resolution kept")}, {(c.Quality > 0 ? "quality " + c.Quality : "lossless")}";
}
