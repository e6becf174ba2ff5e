using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Binder.Pdf;

namespace Binder.Core;

/// <summary>
/// Runs a job, writing into a scratch file, and puts the result in the output location only
/// after the scratch file has been read back and found valid.
///
/// The work runs in a copy of this program started with "--worker". If it crashes or goes
/// wrong for any reason, anything it had written is discarded.
/// </summary>
public static class Runner
{
    public static string WorkerPath = Environment.ProcessPath ?? "";

    public static async Task<JobResult> RunAsync(JobSpec spec, IProgress<(double, string)>? progress, CancellationToken ct)
    {
        // Recycling an existing output counts as permission to replace it, the same as an explicit
        // overwrite.
        bool replace = spec.Overwrite || spec.RecycleExisting;
        // Estimates and non-build kinds are never stopped here, because they do not replace the
        // output file.
        if (spec.Kind == "build" && !spec.Estimate && File.Exists(spec.Output) && !replace)
        {
            // Never overwrite an existing output unless asked to.
            return new JobResult { Message = $"{spec.Output} already exists. Nothing was replaced." };
        }

        // The change itself is done by this process, once we have seen that the result is
        // valid; until then the temporary file is only proof that the work went through.
        spec.Commit = false;

        // The worker is this same program, so a crash in it ends only the worker process, never
        // the window that asked for the job.
        var psi = new ProcessStartInfo(WorkerPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        psi.ArgumentList.Add("--worker");
        // The worker must use the same data folder as this process, so an overridden folder is
        // passed on explicitly.
        if (Paths.Overridden)
        {
            psi.ArgumentList.Add("--data");
            psi.ArgumentList.Add(Paths.DataDir);
        }

        JobResult? result = null;
        using var child = new Process { StartInfo = psi };
        try
        {
            child.Start();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new JobResult { Message = "Binder could not start its worker: " + ex.Message };
        }

        try
        {
            // Killing the whole process tree ends the read loop below; the stream reads take no
            // token, so cancellation reaches them only through this kill.
            using var stop = ct.Register(() => { try { child.Kill(true); } catch (Exception) { } });
            // Standard error is drained alongside standard output so that neither pipe can fill up
            // and stall the worker.
            var errors = child.StandardError.ReadToEndAsync(CancellationToken.None);

            // Disposing the writer closes the worker's input, which marks the end of the job
            // description.
            await using (var writer = new StreamWriter(child.StandardInput.BaseStream, new UTF8Encoding(false)))
                await writer.WriteAsync(spec.ToJson());

            // Lines starting with "P" followed by a tab carry a fraction and a message, for
            // example "P\t0.5\tPage 3"; lines starting with "R" followed by a tab carry the result
            // as JSON; any other line is ignored.
            while (await child.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
            {
                if (line.StartsWith("P\t", StringComparison.Ordinal))
                {
                    var parts = line.Split('\t', 3);
                    if (parts.Length == 3 && double.TryParse(parts[1],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double f))
                    {
                        progress?.Report((f, parts[2]));
                    }
                }
                else if (line.StartsWith("R\t", StringComparison.Ordinal))
                {
                    // A result that cannot be read leaves the result null, which is then handled
                    // the same as a worker that ended silently.
                    try { result = JobResult.FromJson(line[2..]); }
                    catch (System.Text.Json.JsonException) { }
                }
            }

            await child.WaitForExitAsync(CancellationToken.None);
            string diagnostics = (await errors).Trim();
            if (diagnostics.Length > 0)
                Log.Write("Worker said: " + (diagnostics.Length > 2000 ? diagnostics[..2000] : diagnostics));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            Log.Write("Worker: " + ex.Message);
        }

        // This is checked before the result, so a job that was stopped is discarded even if the
        // worker had already reported success.
        if (ct.IsCancellationRequested)
        {
            Binder.Pdf.Engine.Sweep(spec);
            return new JobResult { Cancelled = true, Message = "Stopped. Nothing was written." };
        }
        if (result is null)
        {
            // It ended without saying anything; the half written output is useless.
            Binder.Pdf.Engine.Sweep(spec);
            int code = -1;
            // The exit code can be unavailable if the process never properly ran; -1 is logged in
            // that case.
            try { code = child.ExitCode; } catch (InvalidOperationException) { }
            Log.Write($"The worker ended without a result (exit code {code}).");
            return new JobResult { Message = "The job stopped unexpectedly and nothing was written. One of the files may be damaged in a way Binder cannot handle." };
        }
        // A failure the worker reported is passed on unchanged, and nothing is committed.
        if (!result.Ok) return result;

        try
        {
            // The worker only writes scratch files, so this loop is the only place where outputs
            // are put in place.
            foreach (var file in result.Files)
                Binder.Pdf.Engine.Commit(file, replace && spec.Kind == "build");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // Finding it read back fine is no good if the putting in place does not work;
            // show it the same as any other bad file rather than as a crash.
            Binder.Pdf.Engine.Sweep(spec);
            return new JobResult { Message = "The new file could not be put in place: " + ex.Message, Notes = result.Notes };
        }
        return result;
    }
}
