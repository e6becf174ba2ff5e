using System.Text.Json;
using System.Text.Json.Serialization;
using Binder.Pdf;

namespace Binder.Core;

/// <summary>The person's choices, kept as JSON under the state key "settings".</summary>
public sealed class Settings
{
    /// <summary>light, dark or system.</summary>
    public string Theme { get; set; } = "system";
    /// <summary>The paper a picture is placed on: A4, Letter, or Picture for the picture's own size.</summary>
    public string PicturePage { get; set; } = "A4";
    public int ThumbSize { get; set; } = 150;
    public string LastOutputFolder { get; set; } = "";
}

/// <summary>A named, remembered setup of one tool.</summary>
public sealed class Preset
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public PresetOptions Options { get; set; } = new();
    public bool BuiltIn { get; set; }
    public bool Pinned { get; set; }
}

/// <summary>The settings of one tool's page; only the part for <see cref="Tool"/> is set.</summary>
public sealed class PresetOptions
{
    /// <summary>compress, merge, split, protect, strip, images, numbers or watermark.</summary>
    public string Tool { get; set; } = "";
    public CompressSpec? Compress { get; set; }
    public MergeOptions? Merge { get; set; }
    public SplitSpec? Split { get; set; }
    public ProtectSpec? Protect { get; set; }
    public ImagesSpec? Images { get; set; }
    public NumberSpec? Numbers { get; set; }
    public WatermarkSpec? Watermark { get; set; }

    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>The tool's name as its page and the history show it.</summary>
    [JsonIgnore]
    public string ToolName => Tool switch
    {
        "compress" => "Compress",
        "merge" => "Merge",
        "split" => "Split",
        "protect" => Protect?.Mode == "remove" ? "Remove protection" : "Protect",
        "strip" => "Remove metadata",
        "images" => "Export as pictures",
        "numbers" => "Add page numbers",
        "watermark" => "Add watermark",
        _ => Tool,
    };

    /// <summary>One line saying what the preset does.</summary>
    public string Summary() => Tool switch
    {
        "compress" when Compress is { Target: > 0 } c => "Compress to fit under " + Fmt.Size(c.Target),
        "compress" => Compress is { Dpi: > 0 } c ? $"Compress pictures to {c.Dpi} dpi, quality {c.Quality}" : "Compress without visible change",
        "merge" => "Merge the files into one PDF" + (Merge is { PageSize.Length: > 0 } m ? ", pages scaled to " + m.PageSize : ""),
        "split" => Split?.Mode switch
        {
            "size" => "Split into parts under " + Fmt.Size(Split.MaxBytes),
            "every" => $"Split every {Split.Every} pages",
            "ranges" => "Split at the pages " + Split.Ranges,
            "each" or null => "Split into one file per page",
            "oddeven" => "Split into the odd and the even pages",
            "bookmarks" => "Split at each top-level bookmark",
            "blank" => "Split after each blank page",
            var mode => "Split by " + mode,
        },
        "protect" => Protect?.Mode == "remove" ? "Remove the password" : "Protect with a password, asked for at each run",
        "strip" => "Remove all metadata",
        "images" => $"Save each page as a {(Images?.Format ?? "png").ToUpperInvariant()} picture at {Images?.Dpi ?? 150} dpi",
        "numbers" => "Add page numbers: " + (Numbers?.Format ?? "{n}"),
        "watermark" => "Add the watermark " + (Watermark?.Text ?? ""),
        _ => Tool,
    };

    /// <summary>The same options always give the same text, so two can be compared by it.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static PresetOptions FromJson(string json) => JsonSerializer.Deserialize<PresetOptions>(json, Json) ?? new();
}

/// <summary>How the Merge page puts files together.</summary>
public sealed class MergeOptions
{
    public bool FileBookmarks { get; set; } = true;
    public bool KeepBookmarks { get; set; } = true;
    public bool BlankAfterOdd { get; set; }
    /// <summary>Empty, A4 or Letter.</summary>
    public string PageSize { get; set; } = "";
}

/// <summary>One run, as the History page lists it.</summary>
public sealed class HistoryRow
{
    public long Id { get; set; }
    public long Ts { get; set; }
    public string Action { get; set; } = "";
    public List<string> Inputs { get; set; } = [];
    public List<string> Outputs { get; set; } = [];
    public long BytesBefore { get; set; }
    public long BytesAfter { get; set; }
    public string Folder { get; set; } = "";
    public string Note { get; set; } = "";
}
