using System.IO;

namespace Binder.Core;

/// <summary>
/// Puts Binder in the Send To menu.
///
/// These are ordinary shortcuts in the Send To folder of the current user, so removing
/// one only needs that file deleted.
/// </summary>
public static class SendTo
{
    public const string Name = "Open with Binder";
    private const string PresetPrefix = "Binder - ";

    private static string Folder => Environment.GetFolderPath(Environment.SpecialFolder.SendTo);

    /// <summary>
    /// Invalid file name characters are removed from the preset name, so a preset such as "A/B"
    /// gives the shortcut "Binder - AB.lnk".
    /// </summary>
    private static string LinkFile(string? preset) =>
        Path.Combine(Folder, (preset is null ? Name : PresetPrefix + string.Concat(preset.Split(Path.GetInvalidFileNameChars())).Trim()) + ".lnk");

    /// <summary>Whether the shortcut is there.</summary>
    public static bool Exists(string? preset = null) => File.Exists(LinkFile(preset));

    /// <summary>
    /// Write (or, by overwriting, replace) the Send To shortcut.
    /// </summary>
    public static void Create(string? preset = null)
    {
        string exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("The program's own path is not known.");
        var type = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows Script Host is not available on this PC.");
        // WScript.Shell is reached through late binding, so a misspelled member only fails when
        // this code runs.
        dynamic shell = Activator.CreateInstance(type)!;

        try
        {
            dynamic link = shell.CreateShortcut(LinkFile(preset));
            link.TargetPath = exe;
            link.WorkingDirectory = Path.GetDirectoryName(exe);
            // Quotes are removed so that the preset name stays a single quoted argument.
            if (preset is not null) link.Arguments = "--preset \"" + preset.Replace("\"", "") + "\"";
            link.Description = preset is null ? "Open the selected files in Binder" : "Run the Binder preset \"" + preset + "\" on the selected files";
            link.Save();
            // The shortcut is released here, and the shell object is released in the finally
            // block, so the COM objects are freed even if saving fails.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>Take it out of the menu again.</summary>
    public static void Remove(string? preset = null)
    {
        string file = LinkFile(preset);
        if (File.Exists(file)) File.Delete(file);
    }
}
