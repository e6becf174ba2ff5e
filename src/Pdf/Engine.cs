using System.Diagnostics;
using System.Text;
using Binder.Core;

namespace Binder.Pdf;

/// <summary>The PDF work of one job, as the worker process carries it out.</summary>
public static partial class Engine
{
    /// <summary>A copy of a damaged file, read by qpdf (which repairs what it can while reading)
    /// and written clean to the temp folder. Its encryption is kept, so it opens with the same
    /// password.</summary>
    public static string RepairedCopy(string path, string? password)
    {
        using var q = Q.Open(path, password);
        string copy = Paths.NewTemp(".pdf");
        q.Write(copy, new WriteOptions());
        return copy;
    }

    /// <summary>The whole job: times it, catches its failure, and hands each kind to its own run
    /// (split and images: RunSplit and RunImages; build: RunBuild, and RunCompress when the job
    /// carries Compress).</summary>
    public static JobResult Run(JobSpec job, Action<double, string> progress)
    {
        var clock = Stopwatch.StartNew();
        JobResult result;
        try
        {
            result = job.Kind switch
            {
                "split" => RunSplit(job, progress),
                "images" => RunImages(job, progress),
                _ => RunBuild(job, progress),
            };
            // Runner asks for no commit and puts the files in place itself, once it has the result.
            if (result.Ok && job.Commit && !job.Estimate)
                foreach (var file in result.Files)
                    Commit(file, job.Overwrite || job.RecycleExisting);
        }
        catch (Exception e)
        {
            Sweep(job);
            result = new JobResult { Message = Friendly(e), Cancelled = e is OperationCanceledException };
        }
        result.Seconds = clock.Elapsed.TotalSeconds;
        using (var me = Process.GetCurrentProcess()) result.PeakMemory = me.PeakWorkingSet64;
        progress(1, result.Message);
        return result;
    }

    /// <summary>Saves, merges, protects or sets the properties: all the job's pages into one file.</summary>
    static JobResult RunBuild(JobSpec job, Action<double, string> progress)
    {
        progress(0, "Reading the files…");
        var srcs = OpenSources(job);
        try
        {
            if (job.Compress != null)
                return RunCompress(job, srcs, progress);

            // Read before writing: a source written whole is read afresh after it.
            var notes = job.Sources.Where((s, i) => srcs[i].Q.Warnings.Count > 0)
                .Select(s => $"{Path.GetFileName(s.Path)} was damaged; Binder repaired what it could while reading it.").ToList();
            var file = Write(job, srcs, Enumerable.Range(0, job.Pages.Count).ToList(), Scratch(job, "out.pdf"), null,
                f => progress(f, "Writing the new file…"), CancellationToken.None, out _);
            return new JobResult
            {
                Ok = true,
                Message = $"Saved {Path.GetFileName(file.Path)}: {Fmt.Count(file.Pages, "page", "pages")}, {Fmt.Size(file.Bytes)}.",
                Files = { file },
                Notes = notes,
                BytesBefore = BytesBefore(job),
                BytesAfter = file.Bytes,
            };
        }
        finally
        {
            foreach (var s in srcs) s.Dispose();
        }
    }

    /// <summary>The size of the files the job reads: its sources and its pictures, each once.</summary>
    internal static long BytesBefore(JobSpec job) =>
        job.Sources.Select(s => s.Path).Concat(job.Pages.Where(p => p.Image != null).Select(p => p.Image!))
            .Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).Sum(p => new FileInfo(p).Length);

    /// <summary>The job's sources, opened with their passwords.</summary>
    internal static List<Src> OpenSources(JobSpec job)
    {
        var srcs = new List<Src>();
        foreach (var s in job.Sources)
        {
            try { srcs.Add(new Src(s.Path, s.Password)); }
            catch (PdfException e)
            {
                foreach (var open in srcs) open.Dispose();
                // The file is named, because a job can read several.
                throw new PdfException($"{Path.GetFileName(s.Path)}: {Friendly(e)}");
            }
        }
        return srcs;
    }

    /// <summary>A scratch path in Paths.TempDir named after the job's id and the tag.</summary>
    internal static string Scratch(JobSpec job, string tag)
    {
        Directory.CreateDirectory(Paths.TempDir);
        return Path.Combine(Paths.TempDir, job.JobId + "-" + tag);
    }

    /// <summary>Assembles the pages <paramref name="which"/> of the job, scales, sets the
    /// metadata, adds page numbers and the watermark, compresses when asked, writes the file to
    /// <paramref name="temp"/> with the job's protection, and reads it back.</summary>
    /// <remarks>When the pages are one whole source, Builder changes that source itself; it is
    /// then read afresh the next time it is used, so the same sources serve several writes.</remarks>
    internal static OutFile Write(JobSpec job, IReadOnlyList<Src> srcs, IReadOnlyList<int> which, string temp,
        CompressSpec? compress, Action<double> progress, CancellationToken ct, out CompressReport? report)
    {
        report = null;
        // The sections (a merge's per-file bookmarks) count pages of the whole job, so they hold
        // only when every page is written in order.
        bool whole = which.SequenceEqual(Enumerable.Range(0, job.Pages.Count));
        var q = Builder.Assemble(job, srcs, which, whole, job.Attachments, f => progress(0.6 * f), ct, out bool inPlace)!;
        var p = job.Protect;
        bool set = p?.Mode == "set";
        try
        {
            if (job.Resize != null) Fit(q, job.Resize);
            if (job.Meta != null) SetMeta(q, job.Meta);
            if (job.Numbers != null) Dress.Numbers(q, job.Numbers);
            if (job.Watermark != null) Dress.Watermark(q, job.Watermark);
            if (compress != null) report = Compressor.Run(q, compress, f => progress(0.6 + 0.25 * f), ct);
            ct.ThrowIfCancellationRequested();

            var options = new WriteOptions { ObjectStreams = true, KeepEncryption = p?.Mode != "remove" };
            if (set)
            {
                options.UserPassword = p!.Open;
                options.OwnerPassword = p.Owner;
                options.AllowCopy = p.AllowCopy;
                options.AllowEdit = p.AllowEdit;
                options.Print = p.Print switch { "none" => Print.None, "low" => Print.Low, _ => Print.Full };
            }
            q.Write(temp, options, pct => progress(0.85 + 0.1 * pct / 100));
        }
        finally
        {
            if (inPlace) srcs[job.Pages[which[0]].Doc].Spend();
            else q.Dispose();
        }

        // A second, independent reader must open the new file and find every page in it. A file
        // written over its source keeps that source's encryption, and so its password, unless the
        // job removes it.
        string? password = set ? p!.Open : inPlace && p?.Mode != "remove" ? job.Sources[job.Pages[which[0]].Doc].Password : null;
        int pages;
        using (var back = PdfReader.Open(temp, password)) pages = back.PageCount;
        if (pages != which.Count)
            throw new PdfException($"The new file reads back with {pages} of its {which.Count} pages, so it was not saved.");
        progress(1);
        return new OutFile { Path = job.Output, Temp = temp, Pages = pages, Bytes = new FileInfo(temp).Length, Password = password };
    }

    /// <summary>Scales every page onto the paper: fitted inside it, centred, keeping its shape;
    /// a page wider than it is tall goes on the paper sideways.</summary>
    static void Fit(Q q, ResizeSpec paper)
    {
        // Annotations can be shared by repeated pages, and are moved once.
        var moved = new HashSet<int>();
        for (int i = 0; i < q.PageCount; i++)
        {
            int m = q.Mark();
            var page = q.Page(i);
            var box = page.Has("/CropBox") ? page["/CropBox"] : page["/MediaBox"];
            double ax = box.At(0).Num(), ay = box.At(1).Num(), bx = box.At(2).Num(595), by = box.At(3).Num(842);
            double x0 = Math.Min(ax, bx), y0 = Math.Min(ay, by), w = Math.Abs(bx - ax), h = Math.Abs(by - ay);
            if (w < 1 || h < 1) { q.Release(m); continue; }
            bool turned = ((page["/Rotate"].Int() % 360 + 360) % 360) / 90 % 2 == 1;
            // The paper as the page is shown, then in the page's own, unturned space.
            bool wide = turned ? h > w : w > h;
            double pw = wide ? paper.H : paper.W, ph = wide ? paper.W : paper.H;
            if (turned) (pw, ph) = (ph, pw);
            double s = Math.Min(pw / w, ph / h);
            var mx = new Mx(s, 0, 0, s, (pw - w * s) / 2 - x0 * s, (ph - h * s) / 2 - y0 * s);

            // The old content is drawn inside a q/Q pair under the scaling, in new streams of its
            // own, so a stream shared with another page is left as it is.
            var before = q.Stream();
            before.Replace(Encoding.ASCII.GetBytes("q " + mx.Text + " cm\n"));
            var after = q.Stream();
            after.Replace(Encoding.ASCII.GetBytes("\nQ\n"));
            var contents = q.Array().Add(before);
            foreach (var c in page["/Contents"].Items) contents.Add(c);
            page.Set("/Contents", contents.Add(after));
            page.Set("/MediaBox", q.Rect(0, 0, pw, ph));
            foreach (string k in new[] { "/CropBox", "/BleedBox", "/TrimBox", "/ArtBox" }) page.Remove(k);

            foreach (var a in page["/Annots"].Items)
            {
                var r = a["/Rect"];
                if (!a.IsDict || r.Count != 4 || (a.Id != 0 && !moved.Add(a.Id))) continue;
                var (x1, y1) = mx.Apply(r.At(0).Num(), r.At(1).Num());
                var (x2, y2) = mx.Apply(r.At(2).Num(), r.At(3).Num());
                a.Set("/Rect", q.Rect(x1, y1, x2, y2));
            }
            q.Release(m);
        }
    }

    /// <summary>Sets the title, author, subject and keywords (an empty one is removed), or strips
    /// the document information and the XMP metadata.</summary>
    static void SetMeta(Q q, MetaSpec meta)
    {
        var trailer = q.Trailer;
        if (meta.Strip)
        {
            trailer.Remove("/Info");
            q.Root.Remove("/Metadata");
            return;
        }
        var info = trailer["/Info"];
        if (!info.IsDict)
        {
            info = q.Dict().Indirect();
            trailer.Set("/Info", info);
        }
        foreach (var (key, value) in new[] { ("/Title", meta.Title), ("/Author", meta.Author), ("/Subject", meta.Subject), ("/Keywords", meta.Keywords) })
        {
            if (value == null) continue;
            if (value.Length == 0) info.Remove(key);
            else info.Set(key, q.Text(value));
        }
        // A reader that weighs the XMP metadata against these fields goes by the newer one.
        info.Set("/ModDate", q.Text(DateTime.UtcNow.ToString("'D:'yyyyMMddHHmmss'Z'")));
    }

    /// <summary>Deletes the job's scratch files; one still in use is left.</summary>
    public static void Sweep(JobSpec spec)
    {
        if (!Directory.Exists(Paths.TempDir)) return;
        foreach (var file in Directory.GetFiles(Paths.TempDir, spec.JobId + "-*"))
        {
            try { File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Puts the scratch file at its path. An existing file there is never replaced
    /// unless <paramref name="replace"/>, and then it goes to the Recycle Bin first.</summary>
    public static void Commit(OutFile file, bool replace)
    {
        if (File.Exists(file.Path))
        {
            if (!replace)
                throw new IOException($"{Path.GetFileName(file.Path)} already exists. Nothing was replaced.");
            Recycle(file.Path);
        }
        File.Move(file.Temp, file.Path);
    }

    // A method of its own, so that its Windows-only assembly is loaded only when a file is
    // really recycled.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Recycle(string path) =>
        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin, Microsoft.VisualBasic.FileIO.UICancelOption.ThrowException);

    /// <summary>The name with the characters Windows refuses in a file name turned into spaces,
    /// runs of spaces made one, and no trailing dots; "" when nothing is left.</summary>
    public static string Clean(string name)
    {
        var chars = name.Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? ' ' : c).ToArray();
        return string.Join(' ', new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.', ' ');
    }

    /// <summary>The path itself when nothing is there yet, else the first free "name (2).pdf",
    /// "name (3).pdf" and so on.</summary>
    public static string Free(string path)
    {
        string dir = Path.GetDirectoryName(path) ?? "", name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
        string free = path;
        for (int n = 2; File.Exists(free) || Directory.Exists(free); n++)
            free = Path.Combine(dir, $"{name} ({n}){ext}");
        return free;
    }

    /// <summary>What went wrong, in words a person reads.</summary>
    public static string Friendly(Exception e) => e switch
    {
        PdfException { WrongPassword: true } => "The password is not right for this file.",
        // qpdf's own errors carry its code and start with the file's path, which is left out.
        PdfException { Code: 1 or 2 or 3 or 5 or 6 or 7 } p when p.Message.Contains(": ") =>
            "The file is damaged or uses something Binder cannot read (" + p.Message[(p.Message.LastIndexOf(": ") + 2)..] + ").",
        // Binder's own say what happened already.
        PdfException p => p.Message,
        FileNotFoundException or DirectoryNotFoundException => "A file or folder is no longer there: " + e.Message,
        UnauthorizedAccessException => "Windows does not let Binder use this file or folder: it may be read-only, or belong to someone else.",
        // 32 and 33 are Windows' sharing and lock violations.
        IOException when (e.HResult & 0xFFFF) is 32 or 33 => "The file is open in another program. Close it there and try again.",
        IOException => e.Message,
        OperationCanceledException => "Stopped. Nothing was written.",
        OutOfMemoryException => "There was not enough memory for this job. Try it with fewer pages at a time.",
        _ => "Something went wrong: " + e.Message,
    };

    /// <summary>What a file says about itself. A wrong password throws PdfException with code 4.</summary>
    public static DocInfo Inspect(string path, string? password)
    {
        var info = new DocInfo { Path = path, Bytes = new FileInfo(path).Length };
        using (var q = Q.Open(path, password))
        {
            info.Pages = q.PageCount;
            info.Version = q.Version;
            info.Encrypted = q.Encrypted;
            // qpdf warns about what it had to repair while reading.
            info.Repaired = q.Warnings.Count > 0;
            info.HasBookmarks = q.Root["/Outlines"]["/First"].IsDict;
            // These are what the file asks for, with whichever password it was opened.
            info.AllowCopy = q.AllowExtract;
            info.AllowEdit = q.AllowModifyOther && q.AllowAssembly && q.AllowAnnotate && q.AllowForm;
            info.Print = q.AllowPrintHigh ? Print.Full : q.AllowPrintLow ? Print.Low : Print.None;
        }
        if (info.Encrypted && password != null)
        {
            try { Q.Open(path).Dispose(); }
            catch (PdfException e) when (e.WrongPassword) { info.OpenPassword = true; }
        }

        PdfReader reader;
        string? copy = null;
        try { reader = PdfReader.Open(path, password); }
        catch (PdfException e) when (!e.WrongPassword)
        {
            reader = PdfReader.Open(copy = RepairedCopy(path, password), password);
            info.Repaired = true;
        }
        using (reader)
        {
            // PDFium grants every permission (bits 3 to 6 and 9 to 12) once the permissions
            // password has been given.
            info.OwnerAccess = !info.Encrypted || (reader.Permissions & 0xF3C) == 0xF3C;
            info.Signatures = reader.Signatures;
            info.Attachments = reader.Attachments;
            info.Tagged = reader.Tagged;
            info.HasForm = reader.HasForm;
            info.Title = reader.Meta("Title");
            info.Author = reader.Meta("Author");
            info.Subject = reader.Meta("Subject");
            info.Keywords = reader.Meta("Keywords");
        }
        if (copy != null) File.Delete(copy);
        return info;
    }
}
