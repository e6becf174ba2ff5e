namespace Binder.Pdf;

/// <summary>How <see cref="Q.Write"/> writes a file: object streams and encryption.</summary>
public sealed class WriteOptions
{
    public bool ObjectStreams { get; set; }
    public string? UserPassword { get; set; }
    public string? OwnerPassword { get; set; }
    /// <summary>Null means allowed.</summary>
    public bool? AllowCopy { get; set; }
    public bool? AllowEdit { get; set; }
    /// <summary>2, 3 or 4 for an old security handler; anything else writes revision 6 (AES-256).</summary>
    public int OldRevision { get; set; }
    public Print Print { get; set; }
    /// <summary>The source's encryption is kept unless this is false.</summary>
    public bool? KeepEncryption { get; set; }
    public string? MinVersion { get; set; }
}
