using System.Text.Json;
using System.Text.Json.Serialization;

namespace Binder.Pdf;

/// <summary>One input file, and the password to open it (if any).</summary>
public sealed class SourceSpec
{
    public string Path { get; set; } = "";
    public string? Password { get; set; }
}

/// <summary>
/// One page in the combined document, pointing back at where it came from.
///
/// A page can also come from a picture. Then <see cref="Image"/> holds the
/// picture; keeping pictures in the same list keeps ordering, rotation,
/// reordering and removal working the same way for both.
/// </summary>
public sealed class PageRef
{
    /// <summary>
    /// -1 means no source document. IsSource relies on this together with a null Image.
    /// </summary>
    public int Doc { get; set; } = -1;
    public int Page { get; set; }
    public int Rot { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    /// <summary>
    /// When this is set, the page is a picture, even if Doc is zero or more.
    /// </summary>
    public string? Image { get; set; }

    /// <summary>Whether this page comes from the source list (as opposed to a picture on the page).</summary>
    [JsonIgnore] public bool IsSource => Doc >= 0 && Image == null;
}

/// <summary>A bookmark for the merged file, pointing at a place in its list of pages.</summary>
public sealed class Section
{
    public string Title { get; set; } = "";
    public int Start { get; set; }
    public int Count { get; set; }

    /// <summary>
    /// The source whose own bookmarks go beneath this one; -1 for none.
    /// </summary>
    public int Doc { get; set; } = -1;
}

public sealed class ResizeSpec
{
    /// <summary>
    /// These are A4 in points at 72 per inch, which is 210 x 297 mm. Letter is 8.5 x 11 inches.
    /// </summary>
    public double W { get; set; } = 595.276;
    public double H { get; set; } = 841.89;

    /// <summary>
    /// An unknown name gives null rather than a default size.
    /// </summary>
    public static ResizeSpec? Named(string name) => name switch
    {
        "A4" => new() { W = 595.276, H = 841.89 },
        "Letter" => new() { W = 612, H = 792 },
        _ => null,
    };
}

public sealed class NumberSpec
{
    public string Format { get; set; } = "{n}";
    public int Start { get; set; } = 1;
    public string Position { get; set; } = "bottom-center";
    public double Size { get; set; } = 10;
    public double Margin { get; set; } = 28;
    public string Pages { get; set; } = "";
}

public sealed class WatermarkSpec
{
    public string Text { get; set; } = "";
    public double Opacity { get; set; } = 0.25;
    public double Size { get; set; }
    public string Position { get; set; } = "diagonal";
    public string Color { get; set; } = "#808080";
    public string Pages { get; set; } = "";
}

public sealed class MetaSpec
{
    public bool Strip { get; set; }
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Keywords { get; set; }
}

public sealed class CompressSpec
{
    public int Dpi { get; set; }
    public int Quality { get; set; }
    public bool Gray { get; set; }
    public bool DropThumbnails { get; set; } = true;
    public bool DropMetadata { get; set; }
    public bool Dedupe { get; set; } = true;
    public long Target { get; set; }

    /// <summary>The compression levels offered, from lightest to strongest.</summary>
    public static readonly (string Label, int Dpi, int Quality)[] Ladder =
    {
        ("Light, no visible change", 0, 0),
        ("Very good, for printing", 300, 88),
        ("Good, for printing", 220, 82),
        ("Balanced", 170, 76),
        ("For email", 150, 68),
        ("Small", 130, 58),
        ("Smaller", 110, 50),
        ("Smallest, for screen reading", 96, 42),
        ("Smallest still legible", 80, 32),
    };

    // The lowest resolution and quality allowed.
    public const int FloorDpi = 80;
    /// <summary>
    /// These match the last rung of Ladder, 80 and 32.
    /// </summary>
    public const int FloorQuality = 32;

    /// <summary>
    /// This is a shallow copy, which is enough because every field is a value type.
    /// </summary>
    public CompressSpec Clone() => (CompressSpec)MemberwiseClone();
}

public sealed class ProtectSpec
{
    public string Mode { get; set; } = "keep";
    public string? Open { get; set; }
    public string? Owner { get; set; }
    public string Print { get; set; } = "full";
    public bool AllowCopy { get; set; } = true;
    public bool AllowEdit { get; set; } = true;
}

public sealed class SplitSpec
{
    /// <summary>each, every, ranges, oddeven, bookmarks, size or blank.</summary>
    public string Mode { get; set; } = "each";
    public int Every { get; set; } = 1;
    public long MaxBytes { get; set; }
    public System.Collections.Generic.List<SplitPart>? Parts { get; set; }
    public string Ranges { get; set; } = "";

    /// <summary>The fraction of ink below which a page counts as blank.</summary>
    public double Blank { get; set; } = 0.005;
    public bool DropBlank { get; set; } = true;
    public string Pattern { get; set; } = "{name} - part {n}";
}

/// <summary>One chosen part: its pages and the bookmark to give it.</summary>
public sealed class SplitPart
{
    public System.Collections.Generic.List<int> Pages { get; set; } = new();
    public string Bookmark { get; set; } = "";
}

public sealed class ImagesSpec
{
    public string Format { get; set; } = "png";
    public int Dpi { get; set; } = 150;
    public int Quality { get; set; } = 90;
    public string Pattern { get; set; } = "{name} - page {n}";
}

/// <summary>
/// Everything the engine may do to a set of files, in one description.
///
/// This is a description, not a set of buttons: the interface fills it in,
/// and an automation writes the same JSON. Nothing here runs anything.
/// </summary>
public sealed class JobSpec
{
    /// <summary>Which action to carry out.</summary>
    public string Action { get; set; } = "Save";
    // build, split or images.
    public string Kind { get; set; } = "build";
    public System.Collections.Generic.List<SourceSpec> Sources { get; set; } = new();
    public System.Collections.Generic.List<PageRef> Pages { get; set; } = new();
    public System.Collections.Generic.List<Section> Sections { get; set; } = new();
    public bool KeepBookmarks { get; set; } = true;
    public bool Attachments { get; set; } = true;

    public ResizeSpec? Resize { get; set; }
    public NumberSpec? Numbers { get; set; }
    public WatermarkSpec? Watermark { get; set; }
    public MetaSpec? Meta { get; set; }
    public CompressSpec? Compress { get; set; }
    public ProtectSpec? Protect { get; set; }
    public SplitSpec? Split { get; set; }
    public ImagesSpec? Images { get; set; }

    /// <summary>An output name or a directory.</summary>
    public string Output { get; set; } = "";
    public string BaseName { get; set; } = "";
    public bool Overwrite { get; set; }
    public bool RecycleExisting { get; set; }
    public bool Commit { get; set; } = true;
    public bool Estimate { get; set; }
    /// <summary>
    /// The id is the first 12 hex digits of a new GUID, so each spec gets a fresh one unless the
    /// JSON supplies its own.
    /// </summary>
    public string JobId { get; set; } = System.Guid.NewGuid().ToString("N")[..12];

    static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// A JSON literal null gives a default JobSpec instead of null.
    /// </summary>
    public static JobSpec FromJson(string json) =>
        JsonSerializer.Deserialize<JobSpec>(json, Json) ?? new();
}

/// <summary>One file the job wrote.</summary>
public sealed class OutFile
{
    public string Path { get; set; } = "";
    public string Temp { get; set; } = "";
    public int Pages { get; set; }
    public long Bytes { get; set; }
    public string? Password { get; set; }
}

public sealed class JobResult
{
    public bool Ok { get; set; }
    public bool Cancelled { get; set; }
    public string Message { get; set; } = "";
    public System.Collections.Generic.List<OutFile> Files { get; set; } = new();
    public System.Collections.Generic.List<string> Notes { get; set; } = new();
    public string Level { get; set; } = "";
    public long BytesBefore { get; set; }
    public long BytesAfter { get; set; }
    public bool TargetMissed { get; set; }
    public bool KeptOriginal { get; set; }
    public double Seconds { get; set; }
    public long PeakMemory { get; set; }

    /// <summary>
    /// Unlike JobSpec, this uses the default options, so null fields such as OutFile.Password are
    /// written out.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);

    public static JobResult FromJson(string json) =>
        JsonSerializer.Deserialize<JobResult>(json) ?? new();
}
